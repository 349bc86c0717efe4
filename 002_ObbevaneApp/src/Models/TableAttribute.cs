/*
 * An empty attribute with no members, visible only inside its assembly.
 */
using System;

namespace Obbevan.eApp.Models
{
    class TableAttribute : Attribute
    {
        public TableAttribute()
        {
        }
    }
}
