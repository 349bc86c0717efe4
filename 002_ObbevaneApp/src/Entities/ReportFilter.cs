/*
 * Named report filter together with its column data type.
 */
using System;

namespace Obbevan.eApp.Entities
{
    public class ReportFilter
    {
        public string Name { get; set; }
        public ReportColumnDataType Type { get; set; }
    }
}
