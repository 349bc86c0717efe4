/*
 * Reads and writes a report's locally stored data: its column definitions, its cell values and its
 * paged XML result set, plus an app's mode string. GetReportSetAsync folds one query row per cell
 * into one dictionary per record, converts date cells and flags which records are cached or not
 * yet synced. SaveReportSetXMLAsync merges pages of XML into one stored document under the
 * database write lock. GetReportSetFilteredXMLCompleteAsync loads the stored XML set and keeps
 * only the records that match every filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Obbevan.eApp.DTO;
using Obbevan.eApp.Entities;
using Obbevan.eApp.Models;
using Entity = Obbevan.eApp.Models;

namespace Obbevan.eApp.Services.Sql
{
    public partial class SqlAppProvider : SqlDataProvider, IAppProvider, IAppService
    {
        /// <summary>
        /// The first page (start index 0) replaces the report's stored XML; a later page takes the
        /// place of the stored rows from its start index on, so the stored set holds every row
        /// paged in so far, and it is read back whole.
        /// </summary>
        public async Task SaveReportSetXMLAsync(int reportId, string xml, int startIndex)
        {
            using (var connection = await Database.Connect())
            {
                // Holding the write lock across the read and the replace keeps another writer from
                // changing the stored XML between them.
                lock (Database.WriteLock)
                {
                    // A start index of 0 or less skips the lookup, and no stored row means nothing
                    // to merge, so in both cases the page is saved exactly as given.
                    var stored = startIndex > 0 ? connection.Find<ReportsXML>(reportId) : null;
                    if (stored != null)
                    {
                        var set = XElement.Parse(stored.XML);
                        // With 50 stored rows and startIndex 25, rows 25 to 49 are dropped here
                        // and the new page's rows take their place.
                        set.Element("NewDataSet").Elements("Table").Skip(startIndex).Remove();
                        // The null-conditional means a page without a NewDataSet element adds no
                        // rows.
                        set.Element("NewDataSet").Add(XElement.Parse(xml).Element("NewDataSet")?.Elements("Table"));
                        xml = set.ToString(SaveOptions.DisableFormatting);
                    }
                    connection.InsertOrReplace(new ReportsXML() { Id = reportId, XML = xml });
                }
            }
        }

        public async Task<IList<ReportColumnInfo>> GetReportColumns(int reportId, CancellationToken cancellationToken)
        {
            using (var connection = await Database.Connect())
            {
                return (from p in connection.Table<ReportColumns>()
                        where p.ReportId == reportId
                        select new ReportColumnInfo
                        {
                            // DataType is stored as an integer and Visible as 1 for true, with any
                            // other value read as false.
                            DataType = (ReportColumnDataType)p.DataType,
                            Field = p.Field,
                            Id = p.Id,
                            Visible = p.Visible == 1
                        }).ToList();
            }
        }

        public async Task<string> GetAppMode(int appId, CancellationToken cancellationToken)
        {
            using (var connection = await Database.Connect())
            {
                var p = connection.Table<AppMode>().FirstOrDefault(x => x.AppId == appId);
                // Gives an empty string, not null, when the app has no mode row, and only the
                // first matching row is used.
                return p != null ? p.Mode : "";
            }
        }

        public async Task<ReportSet> GetReportSetAsync(int reportId, string command, CancellationToken cancellationToken)
        {
            using (var connection = await Database.Connect())
            {
                var reportSet = new ReportSet()
                {
                    CachedItems = new List<int>()
                };
                // Column types are needed before the loop, which uses them to find date cells.
                reportSet.Columns = await GetReportColumns(reportId, cancellationToken);
                reportSet.PendingItems = new List<string>();
                reportSet.Values = new List<Dictionary<string, string>>();

                var report = (from p in connection.Table<Reports>()
                              where p.Id == reportId
                              select p).FirstOrDefault();

                if (report != null)
                {
                    reportSet.SortAscending = Convert.ToBoolean(report.SortAscending);
                    reportSet.SortColumnId = report.SortColumnId;
                    reportSet.TotalItemCount = report.TotalRecordCount;
                }

                // The query is built from a format template that takes the command and the sort
                // direction, and it is bound to the report id and the sort column, falling back to
                // the record id column when no sort column is set.
                List<ReportDataCommandDTO> queryResults = connection.Query<ReportDataCommandDTO>(string.Format(SelectReportDataCommand, command, (reportSet.SortAscending ? "ASC" : "DESC")), reportId, (string.IsNullOrWhiteSpace(reportSet.SortColumnId) ? ReportIdColumnId : reportSet.SortColumnId));

                int currentRecordId = 0;
                foreach (var queryResult in queryResults)
                {
                    var columnId = queryResult.ColumnId;
                    var recordId = queryResult.RecordId;
                    var value = queryResult.Value;
                    // Each column id in the results must match exactly one known column, or Single
                    // throws.
                    if (reportSet.Columns.Single(c => c.Id == columnId).DataType == ReportColumnDataType.Date)
                    {
                        // Date cells hold tick counts, so a value of 0 becomes
                        // "0001-01-01T00:00:00.0000000" in round-trip format.
                        value = new DateTime(Int64.Parse(value)).ToString("O");
                    }
                    // Results arrive one row per cell, and the rows for one record must come in a
                    // run, because each change of record id starts a new dictionary.
                    if (recordId != currentRecordId)
                    {
                        currentRecordId = recordId;
                        reportSet.Values.Add(new Dictionary<string, string> { { columnId, value } });
                    }
                    else
                    {
                        // A column that repeats within one record makes Dictionary.Add throw.
                        reportSet.Values[(reportSet.Values.Count - 1)].Add(columnId, value);
                    }
                    // Cache and sync flags are read only once per record, on its id cell, whose
                    // value is the record id.
                    if (columnId == ReportIdColumnId)
                    {
                        var recordCached = queryResult.RecordCached == (int)ReportCacheStatus.Cached;
                        var isDetailView = queryResult.Type != (int)ReportType.ListViewer;
                        var itemSelection = queryResult.SkinAction == (int)ReportSkinListItemAction.Selection;
                        // A list viewer counts a record as cached when the record itself is
                        // cached; other report types use the parent's cache state when the skin
                        // action is Selection and the record's own state otherwise.
                        if ((!isDetailView && recordCached) || (isDetailView && ((itemSelection && queryResult.ParentCached == (int)ReportCacheStatus.Cached) || (!itemSelection && recordCached))))
                        {
                            reportSet.CachedItems.Add(int.Parse(value));
                        }
                        if (queryResult.Synced != (int)ReportSyncStatus.Synced)
                        {
                            reportSet.PendingItems.Add(value);
                        }
                    }
                }
                return reportSet;
            }
        }

        public async Task<ReportSet> GetReportSetFilteredXMLCompleteAsync(Report report, string filters, CancellationToken cancellationToken)
        {
            var reportSet = await GetReportSetXMLAsync(report.Id, report.SkinId, cancellationToken);
            // Filters have the form "name~value|name~value", for example
            // "Status~Open|Region~North".
            var filterValues = filters.Split('|');
            var items = new List<Dictionary<string, string>>();
            foreach (var item in reportSet.Values)
            {
                // Counts how many filters this record matches.
                var i = 0;
                for (var j = 0; j < filterValues.Length; j++)
                {
                    if (filterValues[j] != null)
                    {
                        var filterName = filterValues[j].Split('~')[0];
                        var value = filterValues[j].Split('~')[1];
                        if (item.Keys.Contains(filterName))
                        {
                            var recordValue = item[filterName];
                            // For date-range filters, the value is a "start-end" pair that uses
                            // underscores in place of slashes, and each date is parsed with
                            // DateTime.Parse.
                            if (report.Filters.FirstOrDefault(p => p.Name == filterName).Type == (int)ReportFilterType.DateRange)
                            {
                                var range = filterValues[j].Split('~')[1].Replace('_', '/').Split('-');
                                DateTime? date1 = string.IsNullOrEmpty(range[0]) ? null : (DateTime?)DateTime.Parse(range[0]);
                                DateTime? date2 = string.IsNullOrEmpty(range[1]) ? null : (DateTime?)DateTime.Parse(range[1]);

                                DateTime currentDate = DateTime.Parse(recordValue);
                                // An empty side leaves that side of the range open.
                                if (date1 == null || date1 <= currentDate)
                                {
                                    if (date2 == null || currentDate <= date2)
                                    {
                                        i++;
                                    }
                                }
                            }
                            else if (value == recordValue)
                            {
                                i++;
                            }
                        }
                    }
                }
                // With two filters, a record that matches only Status ends with a count of 1 and
                // is dropped. A filter whose name is not one of the record's keys is never
                // counted, so such a record is dropped as well.
                if (i == filterValues.Count())
                {
                    items.Add(item);
                }
            }
            reportSet.Values = items;
            // The total is reset to the filtered count, replacing the total loaded with the set.
            reportSet.TotalItemCount = reportSet.Values.Count;
            return reportSet;
        }
    }
}
