namespace Obbevan.eApp.Services.Sql
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    using Obbevan.eApp.DTO;
    using Obbevan.eApp.Entities;
    using Obbevan.eApp.Extensions;
    using Obbevan.eApp.Models;
    using SQLite;

    /// <summary>
    /// SQLite database context
    /// </summary>
    public partial class SqlAppProvider : SqlDataProvider, IAppProvider, IAppService
    {

        /// <summary>
        /// Get count of unsynced media per App
        /// </summary>
        /// <returns>
        /// Count of unsynced media keyed by app id
        /// </returns>
        public async Task<IDictionary<int, int>> GetUnsyncedMediaCountPerAppAsync()
        {
            using (var connection = await this.Database.Connect())
            {
                var output = new Dictionary<int, int>();
                foreach (var recordCount in connection.Query<RecordCountDTO>(SelectUnsyncedMediaCountPerApp))
                {
                    // Add throws on a repeated key, so the query must yield at most one row per
                    // AppId; apps with no unsynced media are absent rather than mapped to zero.
                    output.Add(recordCount.AppId, recordCount.RecordCount);
                }

                return output;
            }
        }

        /// <summary>
        /// Get count of unsynced records per App
        /// </summary>
        /// <returns>
        /// Count of unsynced records keyed by app id
        /// </returns>
        public async Task<IDictionary<int, int>> GetUnsyncedRecordCountPerAppAsync()
        {
            using (var connection = await this.Database.Connect())
            {
                var output = new Dictionary<int, int>();
                foreach (var recordCount in connection.Query<RecordCountDTO>(SelectUnsyncedRecordCountPerApp))
                {
                    // Add throws if an AppId appears twice, so the query must group by app; apps
                    // without unsynced records do not appear, and callers should treat a missing
                    // key as zero.
                    output.Add(recordCount.AppId, recordCount.RecordCount);
                }

                return output;
            }
        }

        /// <summary>
        /// Get App by id
        /// </summary>
        /// <param name="appId"> Id of app </param>
        /// <returns>The app info, or null if not found</returns>
        public async Task<AppInfo> GetAppAsync(int appId)
        {
            using (var connection = await this.Database.Connect())
            {
                var row = connection.Query<Models.Apps>("Select * from Apps where Id = ?", appId).FirstOrDefault();

                // An unknown id gives null rather than throwing. Null or empty IconURI maps to a
                // null IconUri, since new Uri would throw on an empty string; any other text must
                // be an absolute URI or the constructor throws.
                return row == null
                           ? null
                           : new AppInfo
                                 {
                                     Id = row.Id,
                                     Name = row.Name,
                                     Description = row.Description,
                                     IconUri = row.IconURI == null || row.IconURI == string.Empty ? null : new Uri(row.IconURI),
                                     Color = row.Color,
                                     DefaultSkinId = row.DefaultSkinId,
                                     ShowAllReportFilters = row.ShowAllReportFilters
                                 };
            }
        }

        /// <summary>
        /// Determines if to re-download record
        /// </summary>
        /// <param name="recordId">Local Record Id</param>
        /// <param name="skinId">skin id</param>
        /// <returns>True or false</returns>
        public async Task<bool> ToRedownloadSurveyRecordAsync(int recordId, int skinId)
        {
            using (var connection = await this.Database.Connect())
            {
                // Both id and skin must match, so a record stored under another skin counts as
                // missing here.
                var row = connection.Query<SurveyRecords>("Select * from SurveyRecords where Id = ? and SkinId = ?", recordId, skinId).FirstOrDefault();
                // True when the record is absent locally or already sent (Synced equal to 1); any
                // other Synced value means unsent local changes, so re-download is refused.
                return row == null || row.Synced == 1;
            }
        }

        /// <summary>
        /// Determines if to re-download mobile app record
        /// </summary>
        /// <param name="recordId">Local Record Id</param>
        /// <param name="skinId">skin id</param>
        /// <returns>True or false</returns>
        public async Task<bool> ToRedownloadMobappRecordAsync(int recordId, int skinId)
        {
            using (var connection = await this.Database.Connect())
            {
                // Same rule as for survey records: a missing row or one with Synced equal to 1
                // allows re-download, while a local unsent row blocks it so pending edits are not
                // overwritten.
                var row = connection.Query<MobappRecords>("Select * from MobappREcords where Id = ? and SkinId = ?", recordId, skinId).FirstOrDefault();
                return row == null || row.Synced == 1;
            }
        }
    }
}
