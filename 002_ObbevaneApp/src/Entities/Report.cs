/*
 * Report definition with its filters and skin link. CachedItems and MassCloseSelected start as
 * empty lists, so ids can be added without a null check, while Filters starts null.
 */
using System.Collections.Generic;

namespace Obbevan.eApp.Entities
{
    public class Report
    {
        public IList<int> CachedItems { get; set; } = new List<int>();
        public IList<ReportFilter> Filters { get; set; }
        public int Id { get; set; }
        public IList<int> MassCloseSelected { get; set; } = new List<int>();       
        public SkinAction SkinAction { get; set; }
        public int SkinId { get; set; }
        public string SkinFieldId { get; set; }
        public string Title { get; set; }
        public int MassCloseSkinId { get; set; }
    }
}
