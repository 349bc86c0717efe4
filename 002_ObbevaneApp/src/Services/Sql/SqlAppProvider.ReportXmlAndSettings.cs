/*
 * Keeps report, sync-state, user and settings data in the device's local database. Each method
 * opens its own connection with Database.Connect and disposes it when done. GetReportSetXMLAsync
 * parses a stored report XML into a ReportSet and, for a given skin, marks which records are
 * cached on the device and which are waiting to sync. GetReportSetFilteredXMLAsync builds on that
 * result and keeps only the rows that pass up to two filters. The status and settings writes take
 * Database.WriteLock and wrap one upsert of a fixed row in a transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Obbevan.eApp.Entities;
using Obbevan.eApp.Models;
using Obbevan.eApp.DTO;

namespace Obbevan.eApp.Services.Sql
{
    public partial class SqlAppProvider : SqlDataProvider, IAppProvider, IAppService
    {
        public async Task<bool> SkinLoaded(int skinId, int appId)
        {
            using (var localConnection = await Database.Connect())
            {
                // True only when one Skins row matches both the skin id and the app id.
                return localConnection.Table<Skins>().Any(p => p.Id == skinId && p.AppId == appId);
                
            }
        }

        public async Task<ReportSet> GetReportSetXMLAsync(int reportId, int skinId, CancellationToken cancellationToken)
        { 
            using (var localConnection = await Database.Connect())
            {
                ReportSet rs = new ReportSet();

                // With no ReportsXML row for the id, the empty ReportSet created above is
                // returned; if several rows match, the last one parsed replaces the earlier ones.
                foreach (var item in localConnection.Table<ReportsXML>().Where(p => p.Id == reportId))
                    rs = Rest.ReportHelper.ParseReportSet(item.XML);

                // A skinId of 0 skips the cached- and pending-item lookups entirely.
                if (skinId != 0)
                {
                    // A row counts as cached when its record is stored on the device for the
                    // skin, as caching a row stores it.
                    rs.CachedItems = localConnection.Query<UnSyncedDTO>(SelectSkinRecords, skinId, skinId).Select(r => r.Id).ToList();

                    // Each unsynced row is packed as "id·skinId" and split apart again below. If
                    // formatting a row throws, the empty catch drops only that row.
                    List<string> pendingItems = new List<string>();
                    foreach (var item in localConnection.Query<UnSyncedDTO>(SelectUnsyncedRecords))
                    {
                        try
                        {
                            pendingItems.Add(string.Format("{0}·{1}", item.Id.ToString(), item.SkinId.ToString()));
                        }
                        catch { }
                    }

                    if (pendingItems.Count > 0)
                    {
                        // PendingItems is assigned only here, so it keeps its default whenever no
                        // unsynced rows exist.
                        rs.PendingItems = new List<string>();

                        foreach (Dictionary<string, string> item in rs.Values)
                        {
                            try
                            {
                                // A report row without the ReportIdColumnId key, or with a
                                // non-numeric value in it, throws here; the empty catch then skips
                                // that row, so it is never marked pending.
                                int recordId = Int32.Parse(item[ReportIdColumnId]);

                                foreach (string pendingItem in pendingItems)
                                {
                                    int recordIdFromList = Int32.Parse(pendingItem.Split(Char.Parse("·"))[0]);
                                    int skinIdFromList = Int32.Parse(pendingItem.Split(Char.Parse("·"))[1]);

                                    // Both parts must match, so the pending entry "42·7" marks
                                    // record 42 only when skinId is 7.
                                    if (recordIdFromList == recordId && skinIdFromList == skinId)
                                    {
                                        rs.PendingItems.Add(recordId.ToString());
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }

                return rs;
            }

        }

        public async Task SaveOfflineStatus(string status)
        {
            using (var localConnection = await Database.Connect())
            {
                // The write lock is held for the whole transaction, so writers sharing
                // Database.WriteLock cannot interleave with this upsert.
                lock (Database.WriteLock)
                {
                    localConnection.BeginTransaction();
                    try
                    {
                        
                        // The fixed Id of 1 keeps a single status row, and each call replaces the
                        // previous status.
                        localConnection.InsertOrReplace(new OfflineTable()
                        {
                            Id = 1,
                            Status = status
                        });
                    }
                    finally
                    {
                        // Commit sits in finally, so it runs whether or not the insert throws; any
                        // exception still propagates after it.
                        localConnection.Commit();
                    }
                }
            }
        }

        public async Task SaveUserData(IEnumerable<UserData> usersData, CancellationToken cancellationToken)
        {
            using (var localConnection = await Database.Connect())
            {
                foreach (var data in usersData)
                {
                    // Only the listed fields are copied into a new UserData. Each row is upserted
                    // by itself, with no lock or transaction around the loop.
                    localConnection.InsertOrReplace(new UserData()
                    {
                        UserId = data.UserId,
                        UserName = data.UserName,
                        FirstName = data.FirstName,
                        LastName = data.LastName,
                        ReportsTo = data.ReportsTo,
                        RoleId = data.RoleId,
                        LocationId = data.LocationId            

                    });
                }
            }
        }

        public async Task SaveSettings(string settings)
        {
            using (var localConnection = await Database.Connect())
            {
                lock (Database.WriteLock)
                {
                    localConnection.BeginTransaction();
                    try
                    {
                        // Settings arrive as a '·'-separated string, and only the first part is
                        // stored. "1024·x" stores "1024", and an empty string stores "".
                        string[] data = settings.Split(Char.Parse("·"));
                     
                        string serverSize = data[0];
                        localConnection.InsertOrReplace(new SettingsTable()
                        {
                            Id = 1,
                            size = serverSize,
                        });
                    }
                    finally
                    {
                        localConnection.Commit();
                    }
                }
            }
        }

        public async Task<bool> ShowAllReportFilters(App app)
        {
            AppInfo appInfo;
            appInfo = await this.GetAppAsync(app.Id);
            if (appInfo != null)
            {
                // The flag counts as on only when it equals 1; an app with no stored info also
                // yields false.
                return appInfo.ShowAllReportFilters == 1;
            }
            return false;
        }

        public async Task<ReportSet> GetReportSetFilteredXMLAsync(Report report, string filter1, string filter2, CancellationToken cancellationToken)
        {
            ReportSet rs;
            IList<ReportFilter> filters = report.Filters;
            string[] filterValues = new string[] { filter1, filter2 };
            rs = await GetReportSetXMLAsync(report.Id, report.SkinId, cancellationToken);
            List<Dictionary<string, string>> values = new List<Dictionary<string, string>> { };

            foreach (var value in rs.Values)
            {
                int matchedFilters = 0;
                // Filter values map by position onto report.Filters, so filter1 uses Filters[0]
                // and filter2 uses Filters[1]. A filter entry is read only when its value is
                // non-null.
                for (int filterIndex = 0; filterIndex < filterValues.Length; filterIndex++)
                {
                    if (filterValues[filterIndex] != null)
                    {
                        // A non-null filter whose column is missing from the row adds no match, so
                        // that row is dropped.
                        if (value.Keys.Contains(report.Filters[filterIndex].Name) == true)
                        {
                            string filterRecordValue = value[report.Filters[filterIndex].Name];
                            switch (filters[filterIndex].Type)

                            {
                                case ReportColumnDataType.DateTime:
                                    string[] filterDates;
                                    // A date range arrives as "start-end" with '·' in place of
                                    // '/', e.g. "1·5·2020-1·6·2020" becomes 1/5/2020 to 1/6/2020.
                                    // An empty side becomes null and leaves that side of the
                                    // range open.
                                    filterDates = filterValues[filterIndex].Replace('·', '/').Split(Char.Parse("-"));
                                    DateTime? startDate = !string.IsNullOrEmpty(filterDates[0]) ? DateTime.Parse(filterDates[0]) : (System.DateTime?)null;
                                    DateTime? endDate = !string.IsNullOrEmpty(filterDates[1]) ? DateTime.Parse(filterDates[1]) : (System.DateTime?)null;
                                    // The record's own value is parsed with DateTime.Parse too, so
                                    // a value that does not parse throws out of the method.
                                    DateTime filterRecordValueDateTime = DateTime.Parse(filterRecordValue);
                                    if ((startDate == null || startDate <= filterRecordValueDateTime) && (endDate == null || filterRecordValueDateTime <= endDate))
                                        matchedFilters++;

                                    break;

                                case ReportColumnDataType.Int32:
                                case ReportColumnDataType.String:

                                    // The comparison is an exact string compare even for Int32
                                    // columns, so "5" does not match "05". Column types other than
                                    // these and DateTime never add a match.
                                    if (filterValues[filterIndex] == filterRecordValue)
                                        matchedFilters++;

                                    break;
                            }
                        }
                    }
                    else
                        matchedFilters++;
                }

                // A row is kept only when both slots matched. For example, with filter1 null and
                // filter2 "A" on a String column, a row whose value is "A" reaches 2 and is kept.
                if (matchedFilters == 2)
                    values.Add(value);
            }

            rs.Values = values;
            // TotalItemCount is reset to the filtered count, replacing whatever the parsed set
            // held.
            rs.TotalItemCount = rs.Values.Count;

            return rs;
        }

        public async Task<ReportSet> GetReportSetAsync(int reportId, int startIndex, CancellationToken cancellationToken)
        {
            // Pages are 10 rows with inclusive bounds, so a startIndex of 20 formats the bounds 20
            // and 29 into the command before it is passed to the overload.
            string command = string.Format(SelectReportDataPaginationCommand, startIndex, startIndex + 10 - 1);
            return await GetReportSetAsync(reportId, command, cancellationToken);
        }

    }
}
