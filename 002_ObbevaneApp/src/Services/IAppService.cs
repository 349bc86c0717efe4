using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Obbevan.eApp.Entities;
using System.Xml.XPath;
using System.IO;
using Obbevan.eApp.Models;

namespace Obbevan.eApp.Services
{
    /// <summary>
    /// Service for the App library.
    /// </summary>
    public interface IAppService
    {
        /// <summary>
        /// Asynchronously gets a list of apps, skins and quick actions for app builders.
        /// </summary>
        /// <returns> Task to be resolved to a list of app builders. Returns null if error occurs. </returns>
        Task<Tuple<IList<AppInfo>, IList<Skin>, IList<QuickAction>>> GetAppBuildersAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Asynchronously gets dashboard for the specified app.
        /// </summary>
        /// <param name="appId">Id of the app whose dashboard is to be retrieved.</param>
        /// <returns> Task to be resolved to the dashboard. Returns null if error occurs. </returns>
        Task<App> GetAppDashboardAsync(int appId, CancellationToken cancellationToken);

        /// <summary>
        /// Asynchronously gets report set for the specified report.
        /// </summary>
        /// <param name="reportId">Id of the report whose report set is to be retrieved.</param>
        /// <param name="startIndex">Index from which to start getting data.</param>
        /// <returns> Task to be resolved to report set. </returns>
        Task<ReportSet> GetReportSetAsync(int reportId, int startIndex, CancellationToken cancellationToken);

        /// <summary>
        /// Get distinct values for requested column
        /// </summary>
        Task<IList<string>> GetFilterValuesAsync(string fieldName, int reportId, CancellationToken cancellationToken);

        /// <summary>
        /// Check if the values of the requested duplicate field already exists
        /// </summary>
        Task<IList<string>> CheckDuplicateFields(int moduleId, string vals, string curid, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets the report set as XML for one report of a skin.
        /// </summary>
        Task<ReportSet> GetReportSetXMLAsync(int reportId, int skinId, CancellationToken cancellationToken);

        /// <summary>
        /// Gets a report set with up to two filter values.
        /// </summary>
        Task<ReportSet> GetReportSetFilteredAsync(int reportId, string filter1, string filter2, CancellationToken cancellationToken);

        /// <summary>
        /// Get the Ping value from the server which is determines if the app is online
        /// </summary>
        Task<int> GetPing(CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Resolve logged activities that were done offline
        /// </summary>
        Task<int> ResolveLog(string sids, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Download userdata from the server
        /// </summary>
        Task<IEnumerable<UserData>> LoadUserDataAsync(int accountId, string sinceDate, CancellationToken cancellationToken);

        /// <summary>
        /// Asks the server whether the image with this guid is valid.
        /// </summary>
        Task<bool> ValidateImage(string guid, CancellationToken cancellationToken = default(CancellationToken));


        /// <summary>
        /// Sends all local survey data, as collected in one SurveyDB, to the server in one call.
        /// </summary>
        Task SendAllData(SurveyDB surveyData, CancellationToken cancellationToken);

        /// <summary>
        /// Asks the server to queue an offline package for the app; the returned queue id drives
        /// the calls below.
        /// </summary>
        Task<MobileOfflineQueue> QueueOfflineRecord(int appId);

        /// <summary>
        /// Polls the progress of the queued job started by QueueOfflineRecord.
        /// </summary>
        Task<MobileOfflineQueue> CheckOfflineProgress(int queRecId);

        /// <summary>
        /// Downloads the finished package as a zip stream; the caller must dispose of the stream.
        /// </summary>
        Task<Stream> GetOfflineZipFile(int queRecId);

        /// <summary>
        /// Stops the queued offline job with this id.
        /// </summary>
        Task KillOfflineProcess(int queRecId);

        /// <summary>
        /// Parses a dashboard from XML that is already at hand, with no network call.
        /// </summary>
        App GetAppDashboard(string xml);

        /// <summary>
        /// Parses a report set from XML that is already at hand.
        /// </summary>
        ReportSet GetReportSet(string xml);

        /// <summary>
        /// Like GetReportSetFilteredAsync, but all filters are packed into one string.
        /// </summary>
        Task<ReportSet> GetReportSetFilteredCompleteAsync(int id, string filters, CancellationToken token);

        /// <summary>
        /// Gets the notes log content of a record as a string.
        /// </summary>
        Task<string> GetNotesLogDataAsync(string moduleId, string systemId, CancellationToken cancellationToken);
    }
}
