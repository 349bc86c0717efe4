/*
 * Report result set holding column metadata, rows as string-keyed dictionaries, sort state and a
 * total count. No list starts initialized, so any of them may be null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;


namespace Obbevan.eApp.Entities
{
    public class ReportSet
    {
      
        public IList<int> CachedItems { get; set; }
        public IList<ReportColumnInfo> Columns { get; set; }
        public IList<string> PendingItems { get; set; }
        public bool SortAscending { get; set; }
        public string SortColumnId { get; set; }
        public int TotalItemCount { get; set; }
        public IList<Dictionary<string, string>> Values { get; set; }
        public string XML { get; set; }
    }
}
