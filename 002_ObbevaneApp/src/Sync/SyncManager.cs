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

        // State of the running sync, read by the per-record uploaders in the other partial files.
        private SemaphoreSlim recordSemaphore;
        private SemaphoreSlim mediaSemaphore;
        private CancellationToken cancellationToken;
        private string logInfo;
        private IProgress<AllAppsSyncProgressEventArgs> progress;
        private Dictionary<int, short> completedRecordCountPerApp;
        private Dictionary<int, short> completedMediaCountPerApp;
        private Dictionary<int, short> mediaCountPerApp;
        private Dictionary<int, short> taskCountPerApp;
        private int appId;
        private SynchronizationContext eventContext;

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
        /// handling, then flushes the local database. If no sync has been started, it flushes at
        /// once. Each new sync overwrites _syncTask, so only the latest one is awaited.
        /// </summary>
        public async Task Flush()
        {
            if (_syncTask != null)
            {
                await _syncTask;
            }

            await FlushDatabaseAsync();
        }

        /// <summary>
        /// Returns, per app id, how many image or signature values in unsynced survey records
        /// still point to a local path. Apps with no such values have no entry, so no unsynced
        /// records gives an empty dictionary.
        /// </summary>
        public async Task<IDictionary<int, int>> GetUnsyncedImages(CancellationToken cancellationToken = default(CancellationToken))
        {
            // Item1 of each tuple is the app id, which is the key for every per-app count below.
            var combinedRecords = await _surveyProvider.GetUnsyncedSurveyAnswersAsync(cancellationToken);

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
        /// with a non-blank local path. If several values share the field id, each one counts. A
        /// survey without module fields or a record without module values adds nothing.
        /// </summary>
        private void ModuleFieldsHaveMedia(Tuple<int, Survey, SurveyParent, SurveyRecordPrimitives, SurveyRecord> surveyTuple,
            ref Dictionary<int, short> mediaCountPerApp)
        {
            if (surveyTuple.Item2.ModuleFields == null || surveyTuple.Item5.ModuleFieldValues == null)
            {
                return;
            }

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
        /// Runs one full sync under SemaphoreHelper's lock for this type. The steps are: count
        /// unsent records and media, then send survey and mobapp records. Failures inside the run
        /// are logged and end with a last progress event, so callers see no exception from them.
        /// </summary>
        public async Task SyncAllApps(string logInfo, CancellationToken cancellationToken, IProgress<AllAppsSyncProgressEventArgs> progress)
        {
            eventContext = SynchronizationContext.Current;
            await SemaphoreHelper.Wait<SyncManager>(async () => {
                // These counters are created fresh on each call, so progress starts at zero every
                // run.
                completedRecordCountPerApp = new Dictionary<int, short>();
                completedMediaCountPerApp = new Dictionary<int, short>();
                mediaCountPerApp = new Dictionary<int, short>();
                taskCountPerApp = new Dictionary<int, short>();
                this.logInfo = logInfo;
                this.cancellationToken = cancellationToken;
                this.progress = progress;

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

                        RaiseStatusChangedEvent(false);

                        var mobapps = await _mobappProvider.GetUnsyncedMobappsAsync(cancellationToken);
                        // These counts are keyed by the app id in Item1. mediaCountPerApp becomes
                        // the media total reported in progress. taskCountPerApp counts unsent
                        // records per app.
                        foreach (var mobapp in mobapps)
                        {
                            foreach (var field in mobapp.Item2.Fields.Where(f => f.Type == FieldType.Image || f.Type == FieldType.Signature))
                            {
                                foreach (var value in mobapp.Item3.Values.Where(v => field.Id == v.Key))
                                {
                                    // Blank values and non-local paths are skipped, so only
                                    // media still to be uploaded is counted.
                                    if (!String.IsNullOrWhiteSpace(value.Value) &&
                                        IsLocalPath(value.Value))
                                    {
                                        if (mediaCountPerApp.ContainsKey(mobapp.Item1))
                                        {
                                            mediaCountPerApp[mobapp.Item1]++;
                                        }
                                        else
                                        {
                                            mediaCountPerApp[mobapp.Item1] = 1;
                                        }
                                    }
                                }
                            }

                            // Each unsent record counts once, whether or not it has media.
                            if (taskCountPerApp.ContainsKey(mobapp.Item1))
                            {
                                taskCountPerApp[mobapp.Item1]++;
                            }
                            else
                            {
                                taskCountPerApp[mobapp.Item1] = 1;
                            }
                        }

                        // THIS managed the syncing of SURVEYS!

                        var combinedRecords = await _surveyProvider.GetUnsyncedSurveyAnswersAsync(cancellationToken);
                        // Survey records and their media are counted the same way, with the
                        // counts GetUnsyncedImages uses.
                        foreach (var tuple in combinedRecords)
                        {
                            ModuleFieldsHaveMedia(tuple, ref mediaCountPerApp);
                            SkinFieldsHaveMedia(tuple, ref mediaCountPerApp);
                            taskCountPerApp[tuple.Item1] = (short) (taskCountPerApp.ContainsKey(tuple.Item1) ? taskCountPerApp[tuple.Item1] + 1 : 1);
                        }

                        RaiseSyncProgressEvent(new AllAppsSyncProgressEventArgs { CompletedMediaPerApp = completedMediaCountPerApp, CompletedRecordsPerApp = completedRecordCountPerApp, TotalMediaPerApp = mediaCountPerApp, TotalRecordsPerApp = taskCountPerApp });

                        // With a count of 1, the survey records are handled strictly one at a
                        // time. This keeps UploadSurveyRecord calls from overlapping, and keeps the plain
                        // Dictionary counters they update from being changed concurrently. A
                        // mobapp record holds the same slot only while the record itself is sent.
                        recordSemaphore = new SemaphoreSlim(1);
                        mediaSemaphore = new SemaphoreSlim(2);

                        // A record that fails stays unsynced; the others still run, and the
                        // failure is rethrown once all of them have ended.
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
                                    // The record and each of its media count as done, and are
                                    // reported, inside UploadSurveyRecord.
                                    await UploadSurveyRecord(tuple);
                                }
                                finally
                                {
                                    recordSemaphore.Release();
                                }
                            }).Concat(mobapps.Select(ProcessMobappRecord)));

                        // Both exit paths raise the same finishing progress event and make sync
                        // available again.
                        RaiseSyncProgressEvent(new AllAppsSyncProgressEventArgs { CompletedMediaPerApp = completedMediaCountPerApp, CompletedRecordsPerApp = completedRecordCountPerApp, TotalMediaPerApp = mediaCountPerApp, TotalRecordsPerApp = taskCountPerApp });
                        RaiseStatusChangedEvent(true);
                    }
                    catch (Exception ex)
                    {
                        // Any failure, including cancellation, ends up here. It is logged as a
                        // single app-level failure rather than passed to the caller.
                        Debug.WriteLine(ex);

                        RaiseSyncProgressEvent(new AllAppsSyncProgressEventArgs { CompletedMediaPerApp = completedMediaCountPerApp, CompletedRecordsPerApp = completedRecordCountPerApp, TotalMediaPerApp = mediaCountPerApp, TotalRecordsPerApp = taskCountPerApp });
                        RaiseStatusChangedEvent(true);
                    }
                }, cancellationToken);

                await _syncTask;
            });
        }

        /// <summary>
        /// Same steps as SyncAllApps, but only the survey and mobapp records of appId are sent.
        /// The closing status event carries appId.
        /// </summary>
        public async Task SyncApp(string logInfo, int appId, CancellationToken cancellationToken, IProgress<AllAppsSyncProgressEventArgs> progress)
        {
            eventContext = SynchronizationContext.Current;
            await SemaphoreHelper.Wait<SyncManager>(async () =>
            {
                completedRecordCountPerApp = new Dictionary<int, short>();
                completedMediaCountPerApp = new Dictionary<int, short>();
                mediaCountPerApp = new Dictionary<int, short>();
                taskCountPerApp = new Dictionary<int, short>();
                this.logInfo = logInfo;
                this.cancellationToken = cancellationToken;
                this.progress = progress;

                _syncTask = Task.Run(async () =>
                {
                    try
                    {
                        if (IsAppSyncAvailable == false)
                        {
                            return;
                        }

                        RaiseStatusChangedEvent(false);

                        var mobapps = (await _mobappProvider.GetUnsyncedMobappsAsync(cancellationToken)).Where(m => m.Item1 == appId).ToList();

                        foreach (var mobapp in mobapps)
                        {
                            foreach (var field in mobapp.Item2.Fields.Where(f => f.Type == FieldType.Image || f.Type == FieldType.Signature))
                            {
                                foreach (var value in mobapp.Item3.Values.Where(v => field.Id == v.Key))
                                {
                                    if (!String.IsNullOrWhiteSpace(value.Value) &&
                                        IsLocalPath(value.Value))
                                    {
                                        if (mediaCountPerApp.ContainsKey(mobapp.Item1))
                                        {
                                            mediaCountPerApp[mobapp.Item1]++;
                                        }
                                        else
                                        {
                                            mediaCountPerApp[mobapp.Item1] = 1;
                                        }
                                    }
                                }
                            }

                            if (taskCountPerApp.ContainsKey(mobapp.Item1))
                            {
                                taskCountPerApp[mobapp.Item1]++;
                            }
                            else
                            {
                                taskCountPerApp[mobapp.Item1] = 1;
                            }
                        }

                        // THIS managed the syncing of SURVEYS!

                        // Only the records of appId are sent.
                        var combinedRecords = (await _surveyProvider.GetUnsyncedSurveyAnswersAsync(cancellationToken)).Where(s => s.Item1 == appId).ToList();
                        foreach (var tuple in combinedRecords)
                        {
                            ModuleFieldsHaveMedia(tuple, ref mediaCountPerApp);
                            SkinFieldsHaveMedia(tuple, ref mediaCountPerApp);
                            taskCountPerApp[tuple.Item1] = (short) (taskCountPerApp.ContainsKey(tuple.Item1) ? taskCountPerApp[tuple.Item1] + 1 : 1);
                        }

                        RaiseSyncProgressEvent(new AllAppsSyncProgressEventArgs { CompletedMediaPerApp = completedMediaCountPerApp, CompletedRecordsPerApp = completedRecordCountPerApp, TotalMediaPerApp = mediaCountPerApp, TotalRecordsPerApp = taskCountPerApp });

                        recordSemaphore = new SemaphoreSlim(1);
                        mediaSemaphore = new SemaphoreSlim(2);

                        await Task.WhenAll(
                            combinedRecords.Select(
                            async tuple =>
                            {
                                // Records are processed one at a time here too, for the same
                                // reason as in SyncAllApps.
                                await recordSemaphore.WaitAsync(cancellationToken);
                                
                                try
                                {
                                    await UploadSurveyRecord(tuple);
                                }
                                finally {
                                    recordSemaphore.Release();
                                }
                            }).Concat(mobapps.Select(ProcessMobappRecord)));
                        
                        RaiseSyncProgressEvent(new AllAppsSyncProgressEventArgs { CompletedMediaPerApp = completedMediaCountPerApp, CompletedRecordsPerApp = completedRecordCountPerApp, TotalMediaPerApp = mediaCountPerApp, TotalRecordsPerApp = taskCountPerApp });
                        RaiseStatusChangedEvent(appId, true);
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine(ex);

                        RaiseSyncProgressEvent(new AllAppsSyncProgressEventArgs { CompletedMediaPerApp = completedMediaCountPerApp, CompletedRecordsPerApp = completedRecordCountPerApp, TotalMediaPerApp = mediaCountPerApp, TotalRecordsPerApp = taskCountPerApp });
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
            if (handler != null) Raise(() => handler(this, e));
        }

        /// <summary>
        /// The sync runs on the thread pool, but its listeners update views: each event is raised
        /// on the context that started the sync (the UI thread), when it had one.
        /// </summary>
        private void Raise(Action raise)
        {
            if (eventContext == null) raise(); else eventContext.Post(state => raise(), null);
        }

        /// <summary>
        /// Sets the flag before raising the event, so handlers read the new value.
        /// </summary>
        private void RaiseStatusChangedEvent(bool isAppSyncAvailable)
        {
            IsAppSyncAvailable = isAppSyncAvailable;
            var handler = SyncStatusChanged;
            if (handler != null) Raise(() => handler(this, new SyncStatusChangedEventArgs(isAppSyncAvailable)));
        }

        /// <summary>
        /// Same as the overload above, but the event names the app that was synced.
        /// </summary>
        private void RaiseStatusChangedEvent(int appId, bool isAppSyncAvailable)
        {
            IsAppSyncAvailable = isAppSyncAvailable;
            var handler = SyncStatusChanged;
            if (handler != null) Raise(() => handler(this, new SyncStatusChangedEventArgs(appId, isAppSyncAvailable)));
        }
    }
}
