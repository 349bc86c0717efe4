/*
 * Reads the app data cached in the local SQLite database and maps its rows into app, skin, report
 * and status objects. Each async method opens its own connection through Database.Connect inside a
 * using block, runs a query or a table scan, and builds its result before that connection is
 * disposed. The SQL text is kept in constants: some take an app or skin id as a positional ?
 * parameter, and others are format strings that must be filled in with string.Format before they
 * run. The online flag is held in a field in memory and is never written to the database.
 * Interface members that this store does not serve throw NotSupportedException.
 */
namespace Obbevan.eApp.Services.Sql
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml.Linq;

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
        /// Id column of every report row; it holds the record id.
        /// </summary>
        private const string ReportIdColumnId = "pvsid";

        /// <summary>
        /// Counts unsynced records per app by merging the unsynced rows of both record tables and
        /// joining each to its skin's app. UNION ALL is needed here, because UNION would merge rows
        /// with the same SkinId and undercount. For example, skin 10 of app 3 with two unsynced
        /// Mobapp records, plus skin 11 of app 3 with one unsynced survey record, gives the row (3,
        /// 3). Apps with no unsynced records get no row.
        /// </summary>
        private const string SelectUnsyncedRecordCountPerApp = @"SELECT s.AppId, COUNT(*) AS RecordCount
            FROM (SELECT SkinId FROM SurveyRecords WHERE Synced = 0 UNION ALL SELECT SkinId FROM MobappRecords WHERE Synced = 0) r
            JOIN Skins s ON s.Id = r.SkinId
            GROUP BY s.AppId;";
        /// <summary>
        /// Media are the non-empty values of image (5) and signature (14) fields in unsynced records.
        /// </summary>
        private const string SelectUnsyncedMediaCountPerApp = @"SELECT s.AppId, COUNT(*) AS RecordCount
            FROM (SELECT v.SkinId, v.FieldId, v.Value FROM MobappFieldValues v
                    JOIN MobappRecords r ON (r.Id = v.RecordId OR r.TempId = v.RecordTempId) AND r.SkinId = v.SkinId WHERE r.Synced = 0
                UNION ALL
                SELECT v.SkinId, v.FieldId, v.Value FROM SurveyFieldValues v
                    JOIN SurveyRecords r ON (r.Id = v.RecordId OR r.TempId = v.RecordTempId) AND r.SkinId = v.SkinId WHERE r.Synced = 0) v
            JOIN SkinFields f ON f.Id = v.FieldId AND f.SkinId = v.SkinId
            JOIN Skins s ON s.Id = v.SkinId
            WHERE f.Type IN (5, 14) AND IFNULL(v.Value, '') <> ''
            GROUP BY s.AppId;";
        /// <summary>
        /// Loads the filters of every report of one app in a single query. The sort keeps the
        /// filters of one report together and in their Index order.
        /// </summary>
        private const string SelectReportFiltersForAppCommand = @"SELECT rf.ReportId, rf.Name, rf.DataType
            FROM ReportFilters rf JOIN Reports r ON r.Id = rf.ReportId JOIN Skins s ON s.Id = r.SkinId
            WHERE s.AppId = ? ORDER BY rf.ReportId, rf.[Index];";
        /// <summary>
        /// Loads every report whose skin belongs to the app, sorted by report id, with the skin
        /// action, the skin field and the mass-close skin each report points to.
        /// </summary>
        private const string SelectReportsForAppCommand = @"SELECT r.Id, r.SkinId, r.Title, r.SkinAction, r.SkinFieldId, r.MassCloseSkinId
            FROM Reports r JOIN Skins s ON s.Id = r.SkinId
            WHERE s.AppId = ? ORDER BY r.Id;";
        /// <summary>
        /// Questions come grouped by skin and, within a skin, in their Order column.
        /// </summary>
        private const string SelectSurveyQuestionsForAppCommand = @"SELECT q.Id, q.SkinId, q.AnswerDefault, q.Question, q.AdditionalQuestion, q.Category, q.Type, q.[Order]
            FROM SurveyQuestions q JOIN Skins s ON s.Id = q.SkinId
            WHERE s.AppId = ? ORDER BY q.SkinId, q.[Order];";
        /// <summary>
        /// Module fields are sorted by their Order column. The secondary and skin field queries
        /// below sort by rowid instead, which is the order the rows were inserted.
        /// </summary>
        private const string SelectSurveyModuleFieldsCommand = @"SELECT f.Id, f.SkinId, f.Type, f.Label, f.Required, f.Retain, f.AllowDuplicates, f.ReadOnly, f.Increment, f.IsScannable, f.Items
            FROM SurveyModuleFields f JOIN Skins s ON s.Id = f.SkinId
            WHERE s.AppId = ? ORDER BY f.SkinId, f.[Order];";
        /// <summary>
        /// Same columns as the module field query, read from SurveySecondaryFields.
        /// </summary>
        private const string SelectSurveySecondaryFieldsCommand = @"SELECT f.Id, f.SkinId, f.Type, f.Label, f.Required, f.Retain, f.AllowDuplicates, f.ReadOnly, f.Increment, f.IsScannable, f.Items
            FROM SurveySecondaryFields f JOIN Skins s ON s.Id = f.SkinId
            WHERE s.AppId = ? ORDER BY f.SkinId, f.rowid;";
        /// <summary>
        /// Returns every column of each extras row of the app, with no defined order.
        /// </summary>
        private const string SelectSurveyExtras = "SELECT e.* FROM SurveyExtras e JOIN Skins s ON s.Id = e.SkinId WHERE s.AppId = ?;";
        /// <summary>
        /// Unlike the survey field queries, this one also returns the MSG column.
        /// </summary>
        private const string SelectSkinFieldsForAppCommand = @"SELECT f.Id, f.SkinId, f.Type, f.Label, f.Required, f.Retain, f.AllowDuplicates, f.ReadOnly, f.Increment, f.IsScannable, f.Items, f.MSG
            FROM SkinFields f JOIN Skins s ON s.Id = f.SkinId
            WHERE s.AppId = ? ORDER BY f.SkinId, f.rowid;";
        /// <summary>
        /// Loads the fields of all skins of all apps at once. GetAppBuildersAsync then groups them
        /// per skin in memory.
        /// </summary>
        private const string SelectSkinFieldsCommand = "SELECT * FROM SkinFields ORDER BY SkinId, rowid;";
        private const string SelectSkinsForAppCommand = "SELECT * FROM Skins WHERE AppId = ? ORDER BY Id;";
        private const string SelectGaugesForAppCommand = "SELECT * FROM AppGauges WHERE AppId = ? ORDER BY [Index];";
        private const string SelectSummariesForAppCommand = "SELECT * FROM AppSummaries WHERE AppId = ? ORDER BY [Index];";
        private const string SelectAppCommand = "SELECT * FROM Apps WHERE Id = ?;";
        /// <summary>
        /// Filters of a single report, given by its id, in Index order.
        /// </summary>
        private const string SelectReportFilters = "SELECT ReportId, Name, DataType FROM ReportFilters WHERE ReportId = ? ORDER BY [Index];";

        /// <summary>
        /// {0} is the filter's column id; the caller appends the value condition.
        /// </summary>
        private const string SelectReportDataFilterCommand = "SELECT RecordId FROM ReportData WHERE ColumnId = '{0}'";

        /// <summary>
        /// {0} is a comma-separated list of ids.
        /// </summary>
        private const string DeleteRedundantSkinsCommand = "DELETE FROM Skins WHERE Id NOT IN ({0});";
        /// <summary>
        /// Deletes every app whose id is not in the comma-separated list filled in for {0}.
        /// </summary>
        private const string DeleteRedundantAppsCommand = "DELETE FROM Apps WHERE Id NOT IN ({0});";

        /// <summary>
        /// {0} is a condition on the rows (alias rd), {1} ASC or DESC; the parameters are the report
        /// id and the id of the column to sort by, whose digit-only values sort as numbers. Rows of one
        /// record come together.
        /// </summary>
        private const string SelectReportDataCommand = @"SELECT rd.ColumnId, rd.Value, rd.RecordId, r.SkinAction, s.Type,
                COALESCE(mr.Synced, sr.Synced, 1) AS Synced,
                CASE WHEN mr.SkinId IS NULL AND sr.SkinId IS NULL THEN 0 ELSE 1 END AS RecordCached,
                s.Cached AS ParentCached
            FROM ReportData rd
            JOIN Reports r ON r.Id = rd.ReportId
            JOIN Skins s ON s.Id = r.SkinId
            LEFT JOIN MobappRecords mr ON mr.Id = rd.RecordId AND mr.SkinId = r.SkinId
            LEFT JOIN SurveyRecords sr ON sr.Id = rd.RecordId AND sr.SkinId = r.SkinId
            WHERE ({0}) AND rd.ReportId = ?
            ORDER BY (SELECT CASE WHEN o.Value GLOB '*[^0-9.]*' OR o.Value = '' THEN o.Value ELSE CAST(o.Value AS REAL) END FROM ReportData o WHERE o.ReportId = rd.ReportId AND o.RecordId = rd.RecordId AND o.ColumnId = ?) {1}, rd.[Index], rd.RecordId;";

        /// <summary>
        /// {0} and {1} are the first and last row index of the page.
        /// </summary>
        private const string SelectReportDataPaginationCommand = "rd.[Index] BETWEEN {0} AND {1}";
        /// <summary>
        /// Ids and skin ids of the unsynced records of both record tables. The same id can appear
        /// twice if it is used in both tables.
        /// </summary>
        private const string SelectUnsyncedRecords = "SELECT Id, SkinId FROM MobappRecords WHERE Synced = 0 UNION ALL SELECT Id, SkinId FROM SurveyRecords WHERE Synced = 0;";
        /// <summary>
        /// The skin id must be passed twice, once for each half of the UNION ALL.
        /// </summary>
        private const string SelectSkinRecords = "SELECT Id, SkinId FROM MobappRecords WHERE SkinId = ? UNION ALL SELECT Id, SkinId FROM SurveyRecords WHERE SkinId = ?;";

        /// <summary>
        /// The app counts as online until SetAppOnline says otherwise.
        /// </summary>
        private int appOnline = 1;

        /// <summary>
        /// <see cref="SqlAppProvider"/>
        /// </summary>
        /// <param name="database">Local SQLite database</param>
        public SqlAppProvider(SqlDatabase database)
            : base(database)
        {
        }

        /// <summary>
        /// Reads back the apps, skins with their fields, and quick actions saved by SaveAppBuildersAsync.
        /// </summary>
        public async Task<Tuple<IList<AppInfo>, IList<Skin>, IList<QuickAction>>> GetAppBuildersAsync(CancellationToken cancellationToken)
        {
            // The connection is disposed when the using block ends, so every row must be read and
            // converted before the method returns.
            using (var connection = await this.Database.Connect())
            {
                // Apps are returned in ascending id order, as are the skins below.
                var apps = new List<AppInfo>();
                foreach (var row in connection.Table<Models.Apps>().OrderBy(a => a.Id))
                {
                    // A null or empty IconURI gives a null IconUri. Any other value goes to new
                    // Uri, which throws UriFormatException if the text is not a valid absolute
                    // URI, and that ends the whole call.
                    apps.Add(new AppInfo
                    {
                        Id = row.Id,
                        Name = row.Name,
                        Description = row.Description,
                        IconUri = string.IsNullOrEmpty(row.IconURI) ? null : new Uri(row.IconURI),
                        Color = row.Color,
                        DefaultSkinId = row.DefaultSkinId,
                        ShowAllReportFilters = row.ShowAllReportFilters
                    });
                }

                // All fields are loaded once here. Each skin then scans the whole list, so the
                // work grows with the number of skins times the number of fields.
                var fields = connection.Query<FieldDTO>(SelectSkinFieldsCommand);
                var skins = new List<Skin>();
                foreach (var row in connection.Table<Models.Skins>().OrderBy(s => s.Id))
                {
                    // Mobapp and MassClose skins are plain skins, every other type a survey, as in
                    // GetAppDashboardAsync.
                    var skinType = (SkinType)row.Type;
                    var skin = skinType == SkinType.Mobapp || skinType == SkinType.MassClose ? new Skin() : new Survey();
                    skin.Id = row.Id;
                    skin.Name = row.Name;
                    skin.ModuleId = row.ModuleId;
                    skin.Type = skinType;
                    // Cached is stored as an integer; only 1 means true.
                    skin.Cached = row.Cached == 1;
                    // TimerMessage and HideSkin are stored as text. Boolean.Parse accepts "True"
                    // or "False" in any letter case and throws on null or any other text.
                    skin.TimerMessage = Boolean.Parse(row.TimerMessage);
                    skin.HideSkin = Boolean.Parse(row.HideSkin);
                    skin.MassCloseButtonText = row.MassCloseButtonText;
                    // Items holds comma-separated values, so "Yes,No" becomes ["Yes", "No"]. A
                    // null stays null, and an empty string gives one empty item.
                    skin.Fields = fields.Where(f => f.SkinId == row.Id).Select(f => new FieldInfo
                    {
                        Id = f.Id,
                        Increment = f.Increment == 1,
                        IsScannable = f.IsScannable == 1,
                        Items = f.Items == null ? null : f.Items.Split(','),
                        Label = f.Label,
                        Required = f.Required == 1,
                        Retain = f.Retain == 1,
                        AllowDuplicates = f.AllowDuplicates == 1,
                        ReadOnly = f.ReadOnly == 1,
                        Type = (FieldType)f.Type,
                        MSG = f.MSG
                    }).ToList();
                    skins.Add(skin);
                }

                // ToList reads all the rows before any XML is parsed. Malformed XML in any row
                // makes XElement.Parse throw, and then no result is returned at all.
                var quickActions = connection.Table<QuickActions>().ToList().Select(q => Rest.QuickActionHelper.ParseQuickAction(XElement.Parse(q.XML))).ToList();

                // The tuple order is apps, then skins, then quick actions.
                return new Tuple<IList<AppInfo>, IList<Skin>, IList<QuickAction>>(apps, skins, quickActions);
            }
        }

        /// <summary>
        /// The backup left by an unfinished record, or null when there is none.
        /// </summary>
        public async Task<SkinRecoveryInfo> GetSkinRecoveryInfoAsync()
        {
            using (var connection = await this.Database.Connect())
            {
                // Only one row is read. If the Recovery table holds several rows, the others are
                // ignored.
                var row = connection.Table<Recovery>().FirstOrDefault();
                return row == null
                           ? null
                           : new SkinRecoveryInfo
                                 {
                                     AppId = row.AppId,
                                     SkinId = row.SkinId,
                                     Action = (SkinAction)row.SkinAction,
                                     SkinFieldId = row.SkinFieldId,
                                     SelectedId = row.SelectedId,
                                     IsReportRecord = row.IsReportRecord == 1
                                 };
            }
        }

        /// <summary>
        /// The status saved by SaveOfflineStatus; "" (online) when none is saved.
        /// </summary>
        public async Task<string> GetOfflineStatus(CancellationToken cancellationToken)
        {
            using (var connection = await this.Database.Connect())
            {
                // Only the row with Id 1 is read, so the saved status is expected to live in that
                // single row.
                var row = connection.Table<OfflineTable>().FirstOrDefault(p => p.Id == 1);
                return row == null ? "" : row.Status;
            }
        }

        /// <summary>
        /// The settings saved by SaveSettings; "" when none are saved.
        /// </summary>
        public async Task<string> GetSettings(CancellationToken cancellationToken)
        {
            using (var connection = await this.Database.Connect())
            {
                // The settings text is kept in the size column of the row with Id 1.
                var row = connection.Table<SettingsTable>().FirstOrDefault(p => p.Id == 1);
                return row == null ? "" : row.size;
            }
        }

        public async Task<Dictionary<int, string>> GetAppModesAsync()
        {
            using (var connection = await this.Database.Connect())
            {
                // Maps each app id to its mode. ToDictionary throws ArgumentException if two rows
                // share an AppId.
                return connection.Table<AppMode>().ToList().ToDictionary(m => m.AppId, m => m.Mode);
            }
        }

        public bool IsDBInitialized()
        {
            // Reads a static counter on SqlDatabase, so the answer is the same for every provider
            // instance.
            return SqlDatabase.DBInitCount > 0;
        }

        public void SetAppOnline(int intOnline)
        {
            // Any nonzero value, not just 1, counts as online in GetAppOnline.
            appOnline = intOnline;
        }

        public bool GetAppOnline()
        {
            return appOnline != 0;
        }

        public ReportSet GetReportSet(string xml)
        {
            // Parses the given XML through the report helper; no database access happens here.
            return Rest.ReportHelper.ParseReportSet(xml);
        }

        /// <summary>
        /// This member and every other member down to GetNotesLogDataAsync throw
        /// NotSupportedException on every call, so code holding this provider must not call them.
        /// </summary>
        public Task<IList<string>> CheckDuplicateFields(int moduleId, string vals, string curid, CancellationToken cancellationToken)
        {
            throw new NotSupportedException();
        }

        public Task<int> GetPing(CancellationToken cancellationToken)
        {
            throw new NotSupportedException();
        }

        public Task<int> ResolveLog(string sids, CancellationToken cancellationToken)
        {
            throw new NotSupportedException();
        }

        public Task<IEnumerable<UserData>> LoadUserDataAsync(int accountId, string sinceDate, CancellationToken cancellationToken)
        {
            throw new NotSupportedException();
        }

        public Task<bool> ValidateImage(string guid, CancellationToken cancellationToken)
        {
            throw new NotSupportedException();
        }

        public Task SendAllData(SurveyDB surveyData, CancellationToken cancellationToken)
        {
            throw new NotSupportedException();
        }

        public Task<MobileOfflineQueue> QueueOfflineRecord(int appId)
        {
            throw new NotSupportedException();
        }

        public Task<MobileOfflineQueue> CheckOfflineProgress(int queRecId)
        {
            throw new NotSupportedException();
        }

        public Task<Stream> GetOfflineZipFile(int queRecId)
        {
            throw new NotSupportedException();
        }

        public Task KillOfflineProcess(int queRecId)
        {
            throw new NotSupportedException();
        }

        public App GetAppDashboard(string xml)
        {
            throw new NotSupportedException();
        }

        public Task<ReportSet> GetReportSetFilteredCompleteAsync(int id, string filters, CancellationToken token)
        {
            throw new NotSupportedException();
        }

        public Task<string> GetNotesLogDataAsync(string moduleId, string systemId, CancellationToken cancellationToken)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Get count of unsynced media per App
        /// </summary>
        /// <returns>
        /// Count of unsynced media keyed by app id
        /// </returns>
        public async Task<IDictionary<int, int>> GetUnsyncedMediaCountPerApp()
        {
            using (var connection = await this.Database.Connect())
            {
                var output = new Dictionary<int, int>();
                // GROUP BY AppId gives each app at most one row, so Add never meets a duplicate
                // key. Apps with no unsynced media are absent from the result, and callers should
                // treat a missing key as zero.
                foreach (var recordCount in connection.Query<RecordCountDTO>(SelectUnsyncedMediaCountPerApp))
                {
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
        public async Task<IDictionary<int, int>> GetUnsyncedRecordCountPerApp()
        {
            using (var connection = await this.Database.Connect())
            {
                var output = new Dictionary<int, int>();
                // Same rule as the media count: keys are unique, and apps with nothing unsynced
                // are left out.
                foreach (var recordCount in connection.Query<RecordCountDTO>(SelectUnsyncedRecordCountPerApp))
                {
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
                // The id is bound as a parameter rather than written into the SQL text. The query
                // matches SelectAppCommand.
                var row = connection.Query<Models.Apps>("Select * from Apps where Id = ?", appId).FirstOrDefault();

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
        public async Task<bool> IsSurveyRecordSynched(int recordId, int skinId, CancellationToken cancellationToken)
        {
            using (var connection = await this.Database.Connect())
            {
                // A record that is not cached at all also counts as synced. So for record 7 of
                // skin 2 with no local row, the result is true, and only a local row with Synced =
                // 0 gives false.
                var row = connection.Query<SurveyRecords>("Select * from SurveyRecords where Id = ? and SkinId = ?", recordId, skinId).FirstOrDefault();
                return row == null || row.Synced == 1;
            }
        }

        /// <summary>
        /// Determines if to re-download mobile app record
        /// </summary>
        /// <param name="recordId">Local Record Id</param>
        /// <param name="skinId">skin id</param>
        /// <returns>True or false</returns>
        public async Task<bool> IsMobileAppRecordSynched(int recordId, int skinId, CancellationToken cancellationToken)
        {
            using (var connection = await this.Database.Connect())
            {
                // SQLite table names ignore letter case, so MobappREcords names the MobappRecords
                // table. The rule for the result is the same as for survey records.
                var row = connection.Query<MobappRecords>("Select * from MobappREcords where Id = ? and SkinId = ?", recordId, skinId).FirstOrDefault();
                return row == null || row.Synced == 1;
            }
        }
    }
}
