using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Obbevan.eApp.Entities;
using Obbevan.eApp.Services;

namespace Obbevan.eApp.Sync
{
    public partial class SyncManager
    {
        public event EventHandler<AllAppsSyncProgressEventArgs> SyncProgress;

        private readonly IDatabaseProvider _databaseProvider;
        private readonly IImageLoader _imageLoader;
        private readonly IMobappProvider _mobappProvider;
        private readonly IMobappService _mobappService;
        private readonly ISurveyProvider _surveyProvider;
        private readonly ISurveyService _surveyService;
        private readonly IAppProvider _appProvider;
        private readonly IAppService _appService;

        private Task _syncTask;

        public SyncManager(
            IImageLoader imageLoader,
            IDatabaseProvider databaseProvider,
            ISurveyService surveyService,
            ISurveyProvider surveyProvider,
            IMobappService mobappService,
            IMobappProvider mobappProvider,
            IAppService appService,
            IAppProvider appProvider)
        {
            _databaseProvider = databaseProvider;
            _imageLoader = imageLoader;
            _mobappProvider = mobappProvider;
            _mobappService = mobappService;
            _surveyProvider = surveyProvider;
            _surveyService = surveyService;
            _appProvider = appProvider;
            _appService = appService;

            IsAppSyncAvailable = true;
        }

        public bool IsAppSyncAvailable { get; set; }

        public event EventHandler<SyncStatusChangedEventArgs> SyncStatusChanged;

        /// <summary>
        /// A value counts as local (not yet uploaded) when it starts with one of these three
        /// prefixes: an asset-library or content URI, or an absolute file path. Any other value,
        /// such as a server URL, is treated as already uploaded and is not counted.
        /// </summary>
        private static bool IsLocalPath(string path)
        {
            return path.StartsWith("assets-library://") || path.StartsWith("content://") || path.StartsWith("/"); 
        }

        /// <summary>
        /// Waits for the most recent sync started by SyncAllApps or SyncApp, including its failure
        /// handling. If no sync has been started, it returns at once. Each new sync overwrites
        /// _syncTask, so only the latest one is awaited.
        /// </summary>
        public async Task Flush()
        {
            if (_syncTask != null)
            {
                await _syncTask;
            }
        }

        /// <summary>
        /// Returns, per app id, how many image or signature values in stored survey records still
        /// point to a local path. Apps with no such values have no entry, so no stored records
        /// gives an empty dictionary.
        /// </summary>
        public async Task<IDictionary<int, int>> GetUnsyncedImages(CancellationToken cancellationToken)
        {
            var surveyRecords = await _surveyProvider.GetSurveyRecords(cancellationToken);

            var surveys = await _surveyProvider.GetSurveys(cancellationToken);
            var deserializedSurveyRecords = new List<SurveyRecord>();
            foreach (var surveyRecord in surveyRecords)
            {
                deserializedSurveyRecords.Add((SurveyRecord) surveyRecord);
            }

            var surveyParents = new List<SurveyParent>();
            foreach (var survey in surveys)
            {
                surveyParents.Add(await _surveyProvider.GetParentOfSurvey(survey, cancellationToken));
            }

            // These are inner joins, so a record whose survey is missing, or a survey whose parent
            // is missing, is dropped and not counted. Item1 of each tuple is the parent's AppId,
            // which is the key for every per-app count below.
            var combinedRecords =
                (from s in deserializedSurveyRecords
                    join sur in surveys on s.SurveyId equals sur.Id
                    join p in surveyParents on sur.ParentId equals p.Id
                    select new Tuple<int, Survey, SurveyParent, SurveyRecordPrimitives, SurveyRecord>(p.AppId, sur, p, s.GetPrimitives(), s)).ToList();

            // Counts are kept as short, and the result widens them to int.
            var mediaCountPerApp = new Dictionary<int, short>();
            foreach (var surveyTuple in combinedRecords)
            {
                // Module fields and skin fields are counted separately and added into the same
                // per-app total. A record with local media in both gets both counted.
                ModuleFieldsHaveMedia(surveyTuple, ref mediaCountPerApp);
                SkinFieldsHaveMedia(surveyTuple, ref mediaCountPerApp);
            }

            return mediaCountPerApp.ToDictionary(kv => kv.Key, kv => (int) kv.Value);
        }

        /// <summary>
        /// Adds one to the record's app for each module field value that is an image or signature
        /// with a non-blank local path. If several values share the field id, each one counts.
        /// </summary>
        private void ModuleFieldsHaveMedia(Tuple<int, Survey, SurveyParent, SurveyRecordPrimitives, SurveyRecord> surveyTuple,
            ref Dictionary<int, short> mediaCountPerApp)
        {
            foreach (var field in surveyTuple.Item2.ModuleFields.Where(f => f.Type == FieldType.Image || f.Type == FieldType.Signature))
            {
                foreach (var value in
                    surveyTuple.Item5.ModuleFieldValues.Where(v => field.Id == v.Key))
                {
                    if (!String.IsNullOrWhiteSpace(value.Value) &&
                        IsLocalPath(value.Value))
                    {
                        if (mediaCountPerApp.ContainsKey(surveyTuple.Item1))
                        {
                            mediaCountPerApp[surveyTuple.Item1]++;
                        }
                        else
                        {
                            mediaCountPerApp[surveyTuple.Item1] = 1;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Like the module count, but values sit inside each answer's FieldData. One field repeated
        /// across N answers can add up to N.
        /// </summary>
        private void SkinFieldsHaveMedia(Tuple<int, Survey, SurveyParent, SurveyRecordPrimitives, SurveyRecord> surveyTuple,
            ref Dictionary<int, short> mediaCountPerApp)
        {
            foreach (var field in surveyTuple.Item2.Fields.Where(f => f.Type == FieldType.Image || f.Type == FieldType.Signature))
            {
                foreach (var answer in surveyTuple.Item5.Answers)
                {
                    foreach (var value in
                        answer.FieldData.Where(v => field.Id == v.Key))
                    {
                        if (!String.IsNullOrWhiteSpace(value.Value) &&
                            IsLocalPath(value.Value))
                        {
                            if (mediaCountPerApp.ContainsKey(surveyTuple.Item1))
                            {
                                mediaCountPerApp[surveyTuple.Item1]++;
                            }
                            else
                            {
                                mediaCountPerApp[surveyTuple.Item1] = 1;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs one full sync under SemaphoreHelper's lock for this type. The steps are: pick a
        /// resolution, sync every app, count unsent task media, then process survey records one by
        /// one. Failures inside the run are logged and end with a "Sync Complete" event, so callers
        /// see no exception from them.
        /// </summary>
        public async Task SyncAllApps(string logInfo, CancellationToken cancellationToken, IProgress<AllAppsSyncProgressEventArgs> progress)
        {
            await SemaphoreHelper.Wait<SyncManager>(async () => {
                // These completed counters are created fresh on each call, so progress starts at
                // zero every run.
                var completedRecordCountPerApp = new Dictionary<int, short>();
                var completedMediaCountPerApp = new Dictionary<int, short>();

                _syncTask = Task.Run(async () => {
                    try
                    {
                        // RaiseStatusChangedEvent(false) below clears this flag while a run is in
                        // progress. A run that finds it false returns without raising any events.
                        // Both the success path and the failure path set it back to true.
                        if (IsAppSyncAvailable == false)
                        {
                            return;
                        }

                        RaiseSyncProgressEvent(new AllAppsSyncProgressEventArgs("Starting sync", 0, 100));
                        RaiseStatusChangedEvent(false);

                        MobileDevice mobileDevice = await DeviceInfoHelper.GetMobileDevice().ConfigureAwait(false);
                        // This log text is only attached to the descriptions of failed app syncs
                        // below.
                        logInfo += "Device: " + JsonConvert.SerializeObject(mobileDevice) + "\n";

                        // Get all of the screen resolutions
                        var screenResolutions = await _mobappProvider.GetAllResolutions(cancellationToken);

                        // Find the appropriate screen resolution to use
                        MobappSupportedResolution preferredResolution = null;
                        // This method picks the supported resolution with the smallest Manhattan
                        // distance to the device. For example, a 1080x1920 device against
                        // 1080x1800 gives 0 + 120 = 120, and against 720x1280 gives 360 + 640 =
                        // 1000, so 1080x1800 wins. On a tie the first one listed stays, because
                        // the comparison is strict.
                        short currentDistance = 0;
                        foreach (var screenResolution in screenResolutions)
                        {
                            short distance = (short) (Math.Abs(screenResolution.Width - mobileDevice.ResolutionWidth) +
                                                      Math.Abs(screenResolution.Height - mobileDevice.ResolutionHeight));
                            if ((preferredResolution == null) || (distance < currentDistance))
                            {
                                preferredResolution = screenResolution;
                                currentDistance = distance;
                            }
                        }
                        logInfo += "Preferred Resolution: " + JsonConvert.SerializeObject(preferredResolution) + "\n";

                        try
                        {
                            // The device record is saved only when it differs from the chosen
                            // resolution, so later runs compare against the snapped size. A failed
                            // save is logged and the sync goes on.
                            if (mobileDevice.ResolutionWidth != preferredResolution.Width
                               ||
                                mobileDevice.ResolutionHeight != preferredResolution.Height)
                            {
                                mobileDevice.ResolutionHeight = preferredResolution.Height;
                                mobileDevice.ResolutionWidth = preferredResolution.Width;

                                await DeviceInfoHelper.SaveMobileDevice(mobileDevice);
                            }
                        }
                        catch (Exception ex)
                        {
                            await AppLogManager.SaveAppLog(AppLogSeverity.Error, AppLogScope.DeviceRegistration, "ERROR: UpsertInDatabase failure", ex.ToString());
                        }

                        // Get all of our apps
                        var apps = await _appProvider.GetApps(cancellationToken);

                        // Find which ones are out of date and sync it
                        foreach (var app in apps)
                        {
                            // Every app is synced against the same preferred resolution id. A
                            // failed result is logged only when it carries an AppError.
                            var syncResult = await _appService.SyncApp(app.Id, app.VersionId, preferredResolution.Id, cancellationToken);
                            if (!syncResult.SyncedSuccessfully && syncResult.AppError != null)
                            {
                                // The device and resolution log is appended here so the logged
                                // failure shows which screen it was synced for.
                                await AppLogManager.SaveAppLog(AppLogSeverity.Error, AppLogScope.AppSync, syncResult.AppError.Title, syncResult.AppError.Description + "\n\nLog Info\n\n" + logInfo);
                            }
                        }
                        
                        var mobapps = await _mobappProvider.GetMobapps(cancellationToken);
                        // These counts are keyed by the mobapp's AppId, not its Id.
                        // mediaCountPerApp becomes the total reported in progress. taskCountPerApp
                        // counts unsent records per app.
                        var mediaCountPerApp = new Dictionary<int, short>();
                        var taskCountPerApp = new Dictionary<int, short>();

                        foreach (var mobapp in mobapps)
                        {
                            var mobappSyncResults = await _mobappService.GetUnsyncedMobappRecords(mobapp.Id, cancellationToken);
                            // The unsent records are still walked after a logged failure.
                            if (!mobappSyncResults.SyncedSuccessfully && mobappSyncResults.AppError != null)
                            {
                                await AppLogManager.SaveAppLog(AppLogSeverity.Error, AppLogScope.AppSync, mobappSyncResults.AppError.Title, mobappSyncResults.AppError.Description);
                            }

                            foreach (var mobappRecord in mobappSyncResults.UnsentMobappRecords)
                            {
                                foreach (var field in mobappRecord.Skin.Fields.Where(f => f.Type == FieldType.Image || f.Type == FieldType.Signature))
                                {
                                    foreach (var value in mobappRecord.Values.Where(v => field.Id == v.Key))
                                    {
                                        // Blank values and non-local paths are skipped, so only
                                        // media still to be uploaded is counted.
                                        if (!String.IsNullOrWhiteSpace(value.Value) &&
                                            IsLocalPath(value.Value))
                                        {
                                            if (mediaCountPerApp.ContainsKey(mobapp.AppId))
                                            {
                                                mediaCountPerApp[mobapp.AppId]++;
                                            }
                                            else
                                            {
                                                mediaCountPerApp[mobapp.AppId] = 1;
                                            }
                                        }
                                    }
                                }

                                // Each unsent record counts once, whether or not it has media.
                                if (taskCountPerApp.ContainsKey(mobapp.AppId))
                                {
                                    taskCountPerApp[mobapp.AppId]++;
                                }
                                else
                                {
                                    taskCountPerApp[mobapp.AppId] = 1;
                                }
                            }
                        }

                        // THIS managed the syncing of SURVEYS!

                        var surveyRecords = await _surveyProvider.GetSurveyRecords(cancellationToken);
                        
                        var surveys = await _surveyProvider.GetSurveys(cancellationToken);
                        var deserializedSurveyRecords = new List<SurveyRecord>();
                        foreach (var surveyRecord in surveyRecords)
                        {
                            deserializedSurveyRecords.Add((SurveyRecord) surveyRecord);
                        }

                        var surveyParents = new List<SurveyParent>();
                        foreach (var survey in surveys)
                        {
                            surveyParents.Add(await _surveyProvider.GetParentOfSurvey(survey, cancellationToken));
                        }

                        // This uses the same inner joins as GetUnsyncedImages, so both count the
                        // same set of survey records.
                        var combinedRecords =
                            (from s in deserializedSurveyRecords
                                join sur in surveys on s.SurveyId equals sur.Id
                                join p in surveyParents on sur.ParentId equals p.Id
                                select new Tuple<int, Survey, SurveyParent, SurveyRecordPrimitives, SurveyRecord>(p.AppId, sur, p, s.GetPrimitives(), s)).ToList();

                        // With a count of 1, the records are handled strictly one at a time. This
                        // keeps HandleMedia calls from overlapping, and keeps the plain Dictionary
                        // counters below from being changed concurrently.
                        var recordSemaphore = new SemaphoreSlim(1);
                        var mediaSemaphore = new SemaphoreSlim(2);

                        await Task.WhenAll(
                            combinedRecords.Select(
                            async tuple =>
                            {
                                // Cancellation can stop a record from starting. In that case
                                // WaitAsync throws before the try, so the release in finally is
                                // not reached for a slot that was never taken.
                                await recordSemaphore.WaitAsync(cancellationToken);

                                try
                                {
                                    await HandleMedia(tuple);
                                    // The completed-media counter goes up by one per record, not
                                    // per file.
                                    if (!completedMediaCountPerApp.ContainsKey(tuple.Item1))
                                    {
                                        completedMediaCountPerApp[tuple.Item1] = 1;
                                    }
                                    else
                                    {
                                        completedMediaCountPerApp[tuple.Item1]++;
                                    }

                                    if (!completedRecordCountPerApp.ContainsKey(tuple.Item1))
                                    {
                                        completedRecordCountPerApp[tuple.Item1] = 1;
                                    }
                                    else
                                    {
                                        completedRecordCountPerApp[tuple.Item1]++;
                                    }

                                    if (progress != null)
                                    {
                                        // Each report gives the records completed so far against
                                        // the total unsent task media counted above.
                                        progress.Report(new AllAppsSyncProgressEventArgs("Processing records", completedRecordCountPerApp.Sum(t => t.Value), mediaCountPerApp.Sum(t => t.Value)));
                                    }
                                }
                                finally
                                {
                                    recordSemaphore.Release();
                                }
                            }));

                        // Both exit paths raise the same finishing progress event and make sync
                        // available again.
                        RaiseSyncProgressEvent(new AllAppsSyncProgressEventArgs("Sync Complete", 100, 100));
                        RaiseStatusChangedEvent(true);
                    }
                    catch (Exception ex)
                    {
                        // Any failure, including cancellation, ends up here. It is logged as a
                        // single app-level failure rather than passed to the caller.
                        Debug.WriteLine(ex);

                        await
                            AppLogManager.SaveAppLog(AppLogSeverity.Error, AppLogScope.AppSync, "App-level sync failure",
                                ex.ToString());
                        RaiseSyncProgressEvent(new AllAppsSyncProgressEventArgs("Sync Complete", 100, 100));
                        RaiseStatusChangedEvent(true);
                    }
                }, cancellationToken);

                await _syncTask;
            });
        }

        /// <summary>
        /// Same steps as SyncAllApps, but apps are filtered by Id, mobapps by Id, and surveys by
        /// ParentId, each against appId. Status events carry appId.
        /// </summary>
        public async Task SyncApp(string logInfo, int appId, CancellationToken cancellationToken, IProgress<AllAppsSyncProgressEventArgs> progress)
        {
            await SemaphoreHelper.Wait<SyncManager>(async () =>
            {
                var completedRecordCountPerApp = new Dictionary<int, short>();
                var completedMediaCountPerApp = new Dictionary<int, short>();

                _syncTask = Task.Run(async () =>
                {
                    try
                    {
                        if (IsAppSyncAvailable == false)
                        {
                            return;
                        }

                        RaiseSyncProgressEvent(new AllAppsSyncProgressEventArgs("Starting sync", 0, 100));
                        RaiseStatusChangedEvent(false);

                        // Unlike SyncAllApps, this await does not use ConfigureAwait(false).
                        MobileDevice mobileDevice = await DeviceInfoHelper.GetMobileDevice();
                        logInfo += "Device: " + JsonConvert.SerializeObject(mobileDevice) + "\n";

                        // Get all of the screen resolutions
                        var screenResolutions = await _mobappProvider.GetAllResolutions(cancellationToken);

                        // Find the appropriate screen resolution to use
                        MobappSupportedResolution preferredResolution = null;
                        short currentDistance = 0;
                        foreach (var screenResolution in screenResolutions)
                        {
                            short distance = (short)(Math.Abs(screenResolution.Width - mobileDevice.ResolutionWidth) +
                                                      Math.Abs(screenResolution.Height - mobileDevice.ResolutionHeight));
                            if ((preferredResolution == null) || (distance < currentDistance))
                            {
                                preferredResolution = screenResolution;
                                currentDistance = distance;
                            }
                        }
                        logInfo += "Preferred Resolution: " + JsonConvert.SerializeObject(preferredResolution) + "\n";

                        try
                        {
                            if (mobileDevice.ResolutionWidth != preferredResolution.Width
                               ||
                                mobileDevice.ResolutionHeight != preferredResolution.Height)
                            {
                                mobileDevice.ResolutionHeight = preferredResolution.Height;
                                mobileDevice.ResolutionWidth = preferredResolution.Width;

                                await DeviceInfoHelper.SaveMobileDevice(mobileDevice);
                            }
                        }
                        catch (Exception ex)
                        {
                            await AppLogManager.SaveAppLog(AppLogSeverity.Error, AppLogScope.DeviceRegistration, "ERROR: UpsertInDatabase failure", ex.ToString());
                        }

                        // Get all of our apps
                        var apps = await _appProvider.GetApps(cancellationToken);

                        // Find which ones are out of date and sync it
                        foreach (var app in apps.Where(a => a.Id == appId))
                        {
                            var syncResult = await _appService.SyncApp(app.Id, app.VersionId, preferredResolution.Id, cancellationToken);
                            if (!syncResult.SyncedSuccessfully && syncResult.AppError != null)
                            {
                                await AppLogManager.SaveAppLog(AppLogSeverity.Error, AppLogScope.AppSync, syncResult.AppError.Title, syncResult.AppError.Description + "\n\nLog Info\n\n" + logInfo);
                            }
                        }

                        // This filter is on the mobapp's Id, while the counts are keyed by its
                        // AppId.
                        var mobapps = (await _mobappProvider.GetMobapps(cancellationToken)).Where(m => m.Id == appId).ToList();
                        var mediaCountPerApp = new Dictionary<int, short>();
                        var taskCountPerApp = new Dictionary<int, short>();

                        foreach (var mobapp in mobapps)
                        {
                            var mobappSyncResults = await _mobappService.GetUnsyncedMobappRecords(mobapp.Id, cancellationToken);
                            if (!mobappSyncResults.SyncedSuccessfully && mobappSyncResults.AppError != null)
                            {
                                await AppLogManager.SaveAppLog(AppLogSeverity.Error, AppLogScope.AppSync, mobappSyncResults.AppError.Title, mobappSyncResults.AppError.Description);
                            }

                            foreach (var mobappRecord in mobappSyncResults.UnsentMobappRecords)
                            {
                                foreach (var field in mobappRecord.Skin.Fields.Where(f => f.Type == FieldType.Image || f.Type == FieldType.Signature))
                                {
                                    foreach (var value in mobappRecord.Values.Where(v => field.Id == v.Key))
                                    {
                                        if (!String.IsNullOrWhiteSpace(value.Value) &&
                                            IsLocalPath(value.Value))
                                        {
                                            if (mediaCountPerApp.ContainsKey(mobapp.AppId))
                                            {
                                                mediaCountPerApp[mobapp.AppId]++;
                                            }
                                            else
                                            {
                                                mediaCountPerApp[mobapp.AppId] = 1;
                                            }
                                        }
                                    }
                                }

                                if (taskCountPerApp.ContainsKey(mobapp.AppId))
                                {
                                    taskCountPerApp[mobapp.AppId]++;
                                }
                                else
                                {
                                    taskCountPerApp[mobapp.AppId] = 1;
                                }
                            }
                        }

                        // THIS managed the syncing of SURVEYS!

                        var surveyRecords = await _surveyProvider.GetSurveyRecords(cancellationToken);

                        // Only surveys whose ParentId equals appId reach the join, so records of
                        // other surveys drop out of it.
                        var surveys = (await _surveyProvider.GetSurveys(cancellationToken)).Where(s=>s.ParentId == appId).ToList();
                        var deserializedSurveyRecords = new List<SurveyRecord>();
                        foreach (var surveyRecord in surveyRecords)
                        {
                            deserializedSurveyRecords.Add((SurveyRecord)surveyRecord);
                        }

                        var surveyParents = new List<SurveyParent>();
                        foreach (var survey in surveys)
                        {
                            surveyParents.Add(await _surveyProvider.GetParentOfSurvey(survey, cancellationToken));
                        }

                        var combinedRecords =
                            (from s in deserializedSurveyRecords
                                join sur in surveys on s.SurveyId equals sur.Id
                                join p in surveyParents on sur.ParentId equals p.Id
                                select new Tuple<int, Survey, SurveyParent, SurveyRecordPrimitives, SurveyRecord>(p.AppId, sur, p, s.GetPrimitives(), s)).ToList();

                        var recordSemaphore = new SemaphoreSlim(1);
                        var mediaSemaphore = new SemaphoreSlim(2);

                        await Task.WhenAll(
                            combinedRecords.Select(
                            async tuple =>
                            {
                                // Records are processed one at a time here too, for the same
                                // reason as in SyncAllApps.
                                await recordSemaphore.WaitAsync(cancellationToken);
                                
                                try
                                {
                                    await HandleMedia(tuple);
                                    if (!completedMediaCountPerApp.ContainsKey(tuple.Item1))
                                    {
                                        completedMediaCountPerApp[tuple.Item1] = 1;
                                    }
                                    else
                                    {
                                        completedMediaCountPerApp[tuple.Item1]++;
                                    }

                                    if (!completedRecordCountPerApp.ContainsKey(tuple.Item1))
                                    {
                                        completedRecordCountPerApp[tuple.Item1] = 1;
                                    }
                                    else
                                    {
                                        completedRecordCountPerApp[tuple.Item1]++;
                                    }

                                    if (progress != null)
                                    {
                                        progress.Report(new AllAppsSyncProgressEventArgs("Processing records", completedRecordCountPerApp.Sum(t => t.Value), mediaCountPerApp.Sum(t => t.Value)));
                                    }
                                }
                                finally {
                                    recordSemaphore.Release();
                                }
                            }));
                        
                        RaiseSyncProgressEvent(new AllAppsSyncProgressEventArgs("Sync Complete", 100, 100));
                        RaiseStatusChangedEvent(appId, true);
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine(ex);

                        await
                            AppLogManager.SaveAppLog(AppLogSeverity.Error, AppLogScope.AppSync, "App-level sync failure",
                                ex.ToString());
                        RaiseSyncProgressEvent(new AllAppsSyncProgressEventArgs("Sync Complete", 100, 100));
                        RaiseStatusChangedEvent(appId, true);
                    }
                }, cancellationToken);

                await _syncTask;
            });
        }

        /// <summary>
        /// The handler is copied first so that a subscriber leaving between the check and the call
        /// cannot cause a null call.
        /// </summary>
        private void RaiseSyncProgressEvent(AllAppsSyncProgressEventArgs e)
        {
            var handler = SyncProgress;
            if (handler != null) handler(this, e);
        }

        /// <summary>
        /// Sets the flag before raising the event, so handlers read the new value.
        /// </summary>
        private void RaiseStatusChangedEvent(bool isAppSyncAvailable)
        {
            IsAppSyncAvailable = isAppSyncAvailable;
            var handler = SyncStatusChanged;
            if (handler != null) handler(this, new SyncStatusChangedEventArgs(isAppSyncAvailable));
        }

        /// <summary>
        /// Same as the overload above, but the event names the app that was synced.
        /// </summary>
        private void RaiseStatusChangedEvent(int appId, bool isAppSyncAvailable)
        {
            IsAppSyncAvailable = isAppSyncAvailable;
            var handler = SyncStatusChanged;
            if (handler != null) handler(this, new SyncStatusChangedEventArgs(appId, isAppSyncAvailable));
        }
    }
}
