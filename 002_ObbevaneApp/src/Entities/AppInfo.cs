/*
 * Plain data describing one app: display color, default skin id, description, icon location, id,
 * name and an integer filter flag.
 */
using System;
using System.Runtime.CompilerServices;

namespace Obbevan.eApp.Entities
{
    public class AppInfo
    {
        public int Color { get; set; }
        public int DefaultSkinId { get; set; }
        public string Description { get; set; }
        public Uri IconUri { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
        public int ShowAllReportFilters { get; set; } //to 'mask' the filters
    }
}
