using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Obbevan.eApp.Entities;
using Obbevan.eApp.Models;

namespace Obbevan.eApp.Services
{
    /// <summary>
    /// Service provider for the App library.
    /// </summary>
    public interface IAppProvider : IAppService
    {
        /// <summary>
        /// Asynchronously gets recovery information for skins.
        /// </summary>
        /// <returns> Task to be resolved to skin recovery information. Returns null if error occurs. </returns>
        Task<SkinRecoveryInfo> GetSkinRecoveryInfoAsync();

        /// <summary>
        /// Asynchronously gets number of records that have not been synced with server per app.
        /// </summary>
        /// <returns> Task to be resolved to a map of app id and number of unsynced records. Returns null if error occurs. </returns>
        Task<IDictionary<int, int>> GetUnsyncedRecordCountPerApp();

        /// <summary>
        /// Asynchronously gets number of media that have not been synced with server per app.
        /// </summary>
        /// <returns> Task to be resolved to a map of app id and number of unsynced media. Returns null if error occurs. </returns>
        Task<IDictionary<int, int>> GetUnsyncedMediaCountPerApp();

        /// <summary>
        /// Asynchronously saves the app, skins and quick actions setup by App builder on disk.
        /// </summary>
        /// <param name="apps"> App builders to be saved. </param>
        /// <param name="skins"> Skins to be saved. </param>
        /// <param name="_quickActions"> Qucik actions to be saved. </param>
        Task SaveAppBuildersAsync(IList<AppInfo> apps, IList<Skin> skins, IList<QuickAction> _quickActions);

        /// <summary>
        /// Asynchronously saves dashboard of an app on disk.
        /// </summary>
        /// <param name="app"> App dashboard to be saved. </param>
        Task SaveAppDashboardAsync(App app);

        /// <summary>
        /// Asynchronously saves a report set on disk.
        /// </summary>
        /// <param name="reportId"> Id of report whose report set is being saved. </param>
        /// <param name="reportSet"> Report set to be saved. </param>
        /// <param name="startIndex"> Index at which start fetching the data. </param>
        Task SaveReportSetAsync(int reportId, ReportSet reportSet, int startIndex);

        /// <summary>
        /// Asynchronously saves the mode of an app.
        /// </summary>
        Task SaveAppMode(int appId, string appMode);

        /// <summary>
        /// Stores the offline status string as given; GetOfflineStatus reads it back.
        /// </summary>
        Task SaveOfflineStatus(string status);

        /// <summary>
        /// Reads back the mode that SaveAppMode stored for this app.
        /// </summary>
        Task<string> GetAppMode(int appId, CancellationToken cancellationToken);

        /// <summary>
        /// All stored app modes, keyed by app id.
        /// </summary>
        Task<Dictionary<int, string>> GetAppModesAsync();

        /// <summary>
        /// Stores the report set as raw XML from startIndex on, not as a parsed ReportSet.
        /// </summary>
        Task SaveReportSetXMLAsync(int reportId, string xml, int startIndex);

        /// <summary>
        /// Reads back the value saved by SaveOfflineStatus.
        /// </summary>
        Task<string> GetOfflineStatus(CancellationToken cancellationToken = default);

        /// <summary>
        /// Stores the settings as a single string; GetSettings reads it back.
        /// </summary>
        Task SaveSettings(string settings);

        Task<string> GetSettings(CancellationToken cancellationToken = default);

        /// <summary>
        /// Asynchronously gets cached report set from disk.
        /// </summary>
        /// <param name="reportId"> Id of the report whose report set is to be retrieved. </param>
        /// <returns> Task to be resolved to report set. </returns>
        Task<ReportSet> GetReportSetXMLAsync(int reportId, int skinId, CancellationToken cancellationToken);

        /// <summary>
        /// Reads the cached report set with up to two filter values applied.
        /// </summary>
        Task<ReportSet> GetReportSetFilteredXMLAsync(Report report, string filter1, string filter2, CancellationToken cancellationToken);

        /// <summary>
        /// Like the two-filter form, but all filters are passed packed in one string.
        /// </summary>
        Task<ReportSet> GetReportSetFilteredXMLCompleteAsync(Report report, string filters, CancellationToken cancellationToken);

        /// <summary>
        /// Stores user data fetched from the server, such as the result of LoadUserDataAsync.
        /// </summary>
        Task SaveUserData(IEnumerable<UserData> userData, CancellationToken cancellationToken);

        /// <summary>
        /// Tells whether this skin has already been loaded for the given app.
        /// </summary>
        Task<bool> SkinLoaded(int skinId, int appId);

        /// <summary>
        /// Synchronous; lets callers check for a ready database before any async data call.
        /// </summary>
        bool IsDBInitialized();

        /// <summary>
        /// Online state is passed as an int; GetAppOnline returns it as a bool.
        /// </summary>
        void SetAppOnline(int intOnline);

        bool GetAppOnline();

        /// <summary>
        /// Tells whether the survey record has been synced with the server.
        /// </summary>
        Task<bool> IsSurveyRecordSynched(int recordId, int skinId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Same check as IsSurveyRecordSynched, for mobile app records.
        /// </summary>
        Task<bool> IsMobileAppRecordSynched(int recordId, int skinId, CancellationToken cancellationToken);

        /// <summary>
        /// Decides whether every report filter should be shown for this app.
        /// </summary>
        Task<bool> ShowAllReportFilters(App app);
    }
}
