using Obbevan.eApp.Entities;
using Obbevan.eApp.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;
using Obbevan.eApp.Sync.Models;

namespace Obbevan.eApp.Sync
{
    public partial class SyncManager
    {
        /// <summary>
        /// Sync all unsynced surveys
        /// </summary>
        public async Task SyncAllAppsAsync(CancellationToken cancellationToken, string logInfo, IProgress<AllAppsSyncProgressEventArgs> progress)
        {
            // A new sync starts only when no earlier sync task exists or the last one has
            // finished. Otherwise the call returns at once and does nothing.
            if (this._syncTask == null || this._syncTask.IsCompleted)
            {
                // Each survey tuple carries the app id in Item1. Item2 holds the field definitions
                // and Item5 the record whose answers and media get uploaded.
                var unsyncedSurveys = await _surveyProvider.GetUnsyncedSurveyAnswersAsync(cancellationToken);
                var unsyncedMobapps = await _mobappProvider.GetUnsyncedMobappsAsync(cancellationToken);
                // calculate item count
                var taskCountPerApp = new Dictionary<int, short>();
                // All four maps are keyed by app id. Media totals and completed media are compared
                // per app, not per record.
                var mediaCountPerApp = new Dictionary<int, short>();
                // These maps hold short values, so a count above 32767 for one app wraps negative
                // under default unchecked arithmetic.
                var completedRecordCountPerApp = new Dictionary<int, short>();
                var completedMediaCountPerApp = new Dictionary<int, short>();
                // Either provider may return null. Null is treated as no pending records.
                if (unsyncedSurveys != null)
                {
                    foreach (var unsyncedSurvey in unsyncedSurveys)
                    {
                        // 1 task per record
                        if (taskCountPerApp.ContainsKey(unsyncedSurvey.Item1))
                        {
                            // Every record counts as one task, so the record total per app equals
                            // the number of unsynced records for that app.
                            taskCountPerApp[unsyncedSurvey.Item1]++;
                        }
                        else
                        {
                            taskCountPerApp[unsyncedSurvey.Item1] = 1;
                        }

                        // media
                        if (unsyncedSurvey.Item2.ModuleFields != null && unsyncedSurvey.Item5.ModuleFieldValues != null)
                        {
                            // The same null guard wraps SyncModuleFieldsMedia below. The files
                            // counted here must be the files later uploaded, or the wait loop for
                            // that app never sees totals match.
                            ModuleFieldsHaveMedia(unsyncedSurvey, ref mediaCountPerApp);
                        }
                        // Skin fields are counted without a guard. SkinFieldsHaveMedia is expected
                        // to cope with records that have no skin media.
                        SkinFieldsHaveMedia(unsyncedSurvey, ref mediaCountPerApp);

                        // secondary fields in question data
                        if (unsyncedSurvey.Item2.SecondaryFields != null)
                        {
                            // These filters must stay identical to the secondary field upload loop
                            // further down: same field types, same "media"/"upload" keys, same
                            // local path test. The total counted here is what the upload side
                            // waits to reach.
                            foreach (var field in unsyncedSurvey.Item2.SecondaryFields.Where(f => f.Type.IsEqual("Media") || f.Type.IsEqual("Upload")))
                            {
                                foreach (var answer in unsyncedSurvey.Item5.Answers.Where(a => a.FieldId == field.Id))
                                {
                                    foreach (var secondaryField in answer.SecondaryFieldData)
                                    {
                                        foreach (var data in secondaryField.ValueDictionary.Where(d => d.Key.IsEqual("media") || d.Key.IsEqual("upload")))
                                        {
                                            // Only non-blank local paths count. A value that is
                                            // already a remote reference needs no upload.
                                            if (!string.IsNullOrWhiteSpace(data.Value) && IsLocalPath(data.Value))
                                            {
                                                if (mediaCountPerApp.ContainsKey(unsyncedSurvey.Item1))
                                                {
                                                    mediaCountPerApp[unsyncedSurvey.Item1]++;
                                                }
                                                else
                                                {
                                                    mediaCountPerApp[unsyncedSurvey.Item1] = 1;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                if (unsyncedMobapps != null)
                {
                    // Mobile form tuples also carry the app id in Item1, so surveys and mobile
                    // records of the same app share one set of counters.
                    foreach (var unsyncedSurvey in unsyncedMobapps)
                    {
                        // 1 task per record
                        if (taskCountPerApp.ContainsKey(unsyncedSurvey.Item1))
                        {
                            taskCountPerApp[unsyncedSurvey.Item1]++;
                        }
                        else
                        {
                            taskCountPerApp[unsyncedSurvey.Item1] = 1;
                        }

                        // media
                        foreach (var data in unsyncedSurvey.Item2.Fields.Where(f=> f.Type.IsEqual("Media") || f.Type.IsEqual("Upload")).SelectMany(f=> f.ValueDictionary))
                        {
                            if (!string.IsNullOrWhiteSpace(data.Value) && IsLocalPath(data.Value))
                            {
                                if (mediaCountPerApp.ContainsKey(unsyncedSurvey.Item1))
                                {
                                    mediaCountPerApp[unsyncedSurvey.Item1]++;
                                }
                                else
                                {
                                    mediaCountPerApp[unsyncedSurvey.Item1] = 1;
                                }
                            }
                        }
                    }
                }

                // Counts records only. A run with zero records skips reporting and waiting, even
                // when media totals exist.
                var allCount = (unsyncedSurveys?.Count ?? 0) + (unsyncedMobapps?.Count ?? 0);

                // Allows at most five record slots at once. A media upload also takes a record
                // slot, which its continuation gives back.
                var recordSemaphore = new SemaphoreSlim(5);
                try
                {
                    // Caps concurrent file uploads at three, across all records and both record
                    // kinds.
                    var mediaSemaphore = new SemaphoreSlim(3);
                    try
                    {
                        // These stay deferred LINQ sequences. No record lambda starts until
                        // Task.WhenAll enumerates them, so when allCount is zero no record work
                        // ever begins.
                        IEnumerable<Task> surveyTasks = new List<Task>();
                        IEnumerable<Task> appTasks = new List<Task>();
                        if (unsyncedSurveys != null)
                        {
                            // Each survey record acquires a record slot before doing anything. The
                            // finally block below gives that slot back.
                            surveyTasks = unsyncedSurveys.Select(async (unsyncedSurvey) =>
                            {
                                var wasError = false;
                                await recordSemaphore.WaitAsync();
                                // If cancellation was requested while waiting, the slot is
                                // returned here. The record is skipped without touching its stored
                                // error flag.
                                if (cancellationToken.IsCancellationRequested)
                                {
                                    recordSemaphore.Release();
                                    return;
                                }
                                try
                                {
                                    // get files for surveyrecord
                                    if (unsyncedSurvey.Item2.ModuleFields != null && unsyncedSurvey.Item5.ModuleFieldValues != null)
                                    {
                                        // Module field media is awaited before skin and secondary
                                        // media, so a record's own uploads are issued in that
                                        // order.
                                        await SyncModuleFieldsMedia(unsyncedSurvey, logInfo, cancellationToken, progress, taskCountPerApp, mediaCountPerApp, completedMediaCountPerApp, mediaSemaphore);
                                    }
                                    if (cancellationToken.IsCancellationRequested) return;
                                    // get files specific to implementation
                                    await SyncSkinFieldsMedia(unsyncedSurvey, logInfo, cancellationToken, progress, taskCountPerApp, mediaCountPerApp, completedMediaCountPerApp, mediaSemaphore);
                                    if (cancellationToken.IsCancellationRequested) return;
                                    // sync secondary fields
                                    if (unsyncedSurvey.Item2.SecondaryFields != null)
                                    {
                                        foreach (var field in unsyncedSurvey.Item2.SecondaryFields.Where(f => f.Type.IsEqual("Media") || f.Type.IsEqual("Upload")))
                                        {
                                            foreach (var answer in unsyncedSurvey.Item5.Answers.Where(a => a.FieldId == field.Id))
                                            {
                                                foreach (var secondaryField in answer.SecondaryFieldData)
                                                {
                                                    foreach (var data in secondaryField.ValueDictionary.Where(d => d.Key.IsEqual("media") || d.Key.IsEqual("upload")))
                                                    {
                                                        if (!string.IsNullOrWhiteSpace(data.Value) && IsLocalPath(data.Value))
                                                        {
                                                            // A second record slot is taken per file and held
                                                            // until the upload finishes. Up to five uploads plus
                                                            // running records can hold slots at one time.
                                                            await recordSemaphore.WaitAsync();
                                                            if (mediaSemaphore == null)
                                                            {
                                                                recordSemaphore.Release();
                                                                return;
                                                            }
                                                            await mediaSemaphore.WaitAsync(); // release in lambda
                                                            // The upload is started but not awaited. The record
                                                            // learns of completion only through the shared
                                                            // completed-media counter polled below.
                                                            _intelligenceProvider.UploadFileAsync(data.Value, cancellationToken,
                                                                new Progress<HttpRequestProgress>(async progress2 => await SyncProgressEvent(progress2, logInfo, cancellationToken)))
                                                                .ContinueWith(async (uploadTask) =>
                                                                {
                                                                    // Both slots are released before the response is
                                                                    // inspected, so a failing or slow response check
                                                                    // does not hold back other uploads.
                                                                    mediaSemaphore.Release();
                                                                    recordSemaphore.Release();

                                                                    var mediaResponse = await CheckMediaResponse(uploadTask, unsyncedSurvey.Item5.RecordId);
                                                                    // The completed count increases on both success and
                                                                    // failure, so a failed file still lets the wait loop
                                                                    // finish. Failure is carried in wasError instead.
                                                                    ReportCompletedMedia(unsyncedSurvey.Item1, ref completedMediaCountPerApp,
                                                                        mediaResponse.MediaId, mediaResponse.WasError);
                                                                    if (mediaResponse.WasError)
                                                                    {
                                                                        // This may run after the record's finally block has
                                                                        // already stored its error flag, so a late media
                                                                        // failure is not guaranteed to reach the stored
                                                                        // record.
                                                                        wasError = true;
                                                                    }
                                                                });
                                                            if (cancellationToken.IsCancellationRequested) return;
                                                        }
                                                        if (cancellationToken.IsCancellationRequested) return;
                                                    }
                                                    if (cancellationToken.IsCancellationRequested) return;
                                                }
                                                if (cancellationToken.IsCancellationRequested) return;
                                            }
                                            if (cancellationToken.IsCancellationRequested) return;
                                        }
                                    }
                                    // wait until all files have been sent
                                    while (mediaCountPerApp.ContainsKey(unsyncedSurvey.Item1) && completedMediaCountPerApp.ContainsKey(unsyncedSurvey.Item1) &&
                                        mediaCountPerApp[unsyncedSurvey.Item1] != completedMediaCountPerApp[unsyncedSurvey.Item1])
                                    {
                                        await Task.Delay(20);
                                        continue;
                                    }
                                    if (cancellationToken.IsCancellationRequested) return;

                                    // now that everything is setup, upload data
                                    var recordResponse = await _intelligenceProvider.CallApisslimAsync(Constants.APISSLIM_CHANNEL__SURVEYRECORDS, Constants.APISSLIM_CHANNEL__SURVEYRECORDS__CREATE,
                                        unsyncedSurvey.Item5, cancellationToken);
                                    if (cancellationToken.IsCancellationRequested) return;

                                    // A permalink is kept only when the server reports status
                                    // "update". Any other status stores a null permalink.
                                    var permalink = recordResponse.Message.Status.IsEqual("update") ? recordResponse.Message.Permalink : null;

                                    // update local cache of record
                                    var surveyAnswer = new SurveyAnswer()
                                    {
                                        AnswerId = unsyncedSurvey.Item5.AnswerId,
                                        IsSync = true,
                                        PermaLink = permalink,
                                    };
                                    _surveyProvider.UpdateSurveyAnswer(surveyAnswer);
                                    if (cancellationToken.IsCancellationRequested) return;

                                    // A media failure recorded earlier keeps the record flagged
                                    // even if the record call itself succeeded.
                                    wasError = wasError || recordResponse.WasError;

                                    // update completed record count
                                    await recordSemaphore.WaitAsync(); // lock
                                    // ReportCompletedRecord changes the shared dictionary that the
                                    // progress event also exposes. The extra slot serialises it
                                    // only as far as the semaphore count allows.
                                    ReportCompletedRecord(unsyncedSurvey.Item1, ref completedRecordCountPerApp);
                                    if (cancellationToken.IsCancellationRequested) return;
                                    recordSemaphore.Release();
                                }
                                catch (WebException wex)
                                {
                                    ExceptionMessage(unsyncedSurvey.Item5.AppId, unsyncedSurvey.Item5.RecordId, wex);

                                    wasError = true;

                                    // A 403 response is rethrown so it faults the combined task
                                    // and surfaces from the await of _syncTask. All other web
                                    // errors only mark this record and let the rest continue.
                                    if (HttpStatusCode.Forbidden == (wex.Response as HttpWebResponse)?.StatusCode)
                                    {
                                        recordSemaphore.Release();
                                        throw (wex);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Any non-web failure is logged and flagged. It never stops
                                    // other records.
                                    ExceptionMessage(unsyncedSurvey.Item5.AppId, unsyncedSurvey.Item5.RecordId, ex);

                                    wasError = true;
                                }
                                finally
                                {
                                    // Runs on every exit path, including early cancellation
                                    // returns. Each started record therefore always gets its
                                    // WasError flag written, true or false.
                                    var surveyAnswer = new SurveyAnswer()
                                    {
                                        AnswerId = unsyncedSurvey.Item5.AnswerId,
                                        WasError = wasError,
                                    };
                                    _surveyProvider.UpdateSurveyAnswer(surveyAnswer);

                                    if (recordSemaphore != null)
                                    {
                                        recordSemaphore.Release();
                                    }
                                }
                            });
                        }
                        if (unsyncedMobapps != null)
                        {
                            // Mobile records follow the same slot and counter rules as surveys,
                            // but all their media comes from Fields with no module, skin or
                            // secondary split.
                            appTasks = unsyncedMobapps.Select(async (unsyncedMobapp) =>
                            {
                                var wasError = false;
                                await recordSemaphore.WaitAsync();
                                // A cancelled record gives back its slot and leaves its error flag
                                // unchanged, because the try block was never entered.
                                if (cancellationToken.IsCancellationRequested) { recordSemaphore.Release(); return; }
                                try
                                {
                                    // start media
                                    foreach (var field in unsyncedMobapp.Item2.Fields.Where(f => f.Type.IsEqual("Media") || f.Type.IsEqual("Upload")))
                                    {
                                        foreach (var data in field.ValueDictionary)
                                        {
                                            if (!string.IsNullOrWhiteSpace(data.Value) && IsLocalPath(data.Value))
                                            {
                                                await recordSemaphore.WaitAsync();
                                                if (cancellationToken.IsCancellationRequested)
                                                {
                                                    recordSemaphore.Release();
                                                    return;
                                                } 
                                                if (mediaSemaphore == null) {
                                                    recordSemaphore.Release();
                                                    return;
                                                }
                                                await mediaSemaphore.WaitAsync();
                                                // The continuation task is kept in mediaId but never
                                                // awaited. Completion is again observed only through
                                                // the per-app counters.
                                                var mediaId = _intelligenceProvider.UploadFileAsync(data.Value, cancellationToken,
                                                    new Progress<HttpRequestProgress>(async progress2 =>
                                                        await SyncProgressEvent(progress2, logInfo, cancellationToken)))
                                                .ContinueWith(async delegate (Task<HttpResponseMessage> uploadTask)
                                                {
                                                    mediaSemaphore.Release();
                                                    recordSemaphore.Release();

                                                    // The temporary record id is passed as well, so the
                                                    // media response can be tied to a record the server
                                                    // has not assigned an id to yet.
                                                    var mediaResponse = await CheckMediaResponse(uploadTask, unsyncedMobapp.Item2.RecordId, unsyncedMobapp.Item2.TempRecordId);
                                                    // update completed media count
                                                    ReportCompletedMedia(unsyncedMobapp.Item1, ref completedMediaCountPerApp, mediaResponse.MediaId, mediaResponse.WasError);
                                                    if (mediaResponse.WasError)
                                                    {
                                                        wasError = true;
                                                    }
                                                });
                                            }
                                        }
                                    }
                                    if (cancellationToken.IsCancellationRequested) return;

                                    // wait until all files have been sent
                                    while (mediaCountPerApp.ContainsKey(unsyncedMobapp.Item1) && completedMediaCountPerApp.ContainsKey(unsyncedMobapp.Item1) &&
                                        mediaCountPerApp[unsyncedMobapp.Item1] != completedMediaCountPerApp[unsyncedMobapp.Item1])
                                    {
                                        await Task.Delay(20);
                                        continue;
                                    }
                                    if (cancellationToken.IsCancellationRequested) return;

                                    // now that everything is setup, upload data
                                    var identifier = DynamicPagesContainer.EDITXML_GUID;
                                    // Trim assumes GetMobappByIdentifierInFieldList returns a
                                    // string, not null, for a missing identifier.
                                    var values = MobappService.GetMobappByIdentifierInFieldList(unsyncedMobapp.Item2.Fields, identifier).Trim();
                                    if (string.IsNullOrWhiteSpace(values))
                                    {
                                        identifier = DynamicPagesContainer.CREATEXML_GUID;
                                        values = MobappService.GetMobappByIdentifierInFieldList(unsyncedMobapp.Item2.Fields, identifier).Trim();
                                    }
                                    var recordResponse = await _intelligenceProvider.CallApisslimAsync(Constants.APISSLIM_CHANNEL__MOBAPPS, Constants.APISSLIM_CHANNEL__MOBAPPS__CREATERECORD,
                                        unsyncedMobapp.Item2, identifier, CallingContext.Sync,
                                        cancellationToken);
                                    if (cancellationToken.IsCancellationRequested) return;

                                    var permalink = recordResponse.Message.Status.IsEqual("update") ? recordResponse.Message.Permalink : null;

                                    // update local cache of record
                                    await _mobappProvider.UpdateMobappRecordAsync(recordResponse.Message.RecordId, permalink, cancellationToken);
                                    if (cancellationToken.IsCancellationRequested) return;

                                    wasError = wasError || recordResponse.WasError;

                                    // update completed record count
                                    await recordSemaphore.WaitAsync(); // lock
                                    ReportCompletedRecord(unsyncedMobapp.Item1, ref completedRecordCountPerApp);
                                    if (cancellationToken.IsCancellationRequested) return;
                                    recordSemaphore.Release();
                                }
                                catch (WebException wex)
                                {
                                    ExceptionMessage(unsyncedMobapp.Item2.AppId, unsyncedMobapp.Item2.RecordId, wex);

                                    wasError = true;

                                    // As with surveys, only 403 aborts the whole sync. Other web
                                    // errors only flag this record.
                                    if (HttpStatusCode.Forbidden == (wex.Response as HttpWebResponse)?.StatusCode)
                                    {
                                        recordSemaphore.Release();
                                        throw (wex);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    ExceptionMessage(unsyncedMobapp.Item2.AppId, unsyncedMobapp.Item2.RecordId, ex);

                                    wasError = true;
                                }
                                finally
                                {
                                    // CancellationToken.None is used so the error flag is still
                                    // stored when the sync itself was cancelled.
                                    await _mobappProvider.MarkAsErroredAsync(unsyncedMobapp.Item2.RecordId, wasError, CancellationToken.None);

                                    if (recordSemaphore != null)
                                    {
                                        recordSemaphore.Release();
                                    }
                                }
                            });
                        }

                        if (allCount > 0)
                        {
                            // Signals that syncing has started. The matching true call in the
                            // finally block signals the end, whether the run succeeded or not.
                            RaiseStatusChangedEvent(false);

                            // report on progress
                            var progressEvent = new AllAppsSyncProgressEventArgs()
                            {
                                CompletedMediaPerApp = completedMediaCountPerApp,
                                CompletedRecordsPerApp = completedRecordCountPerApp,
                                TotalMediaPerApp = mediaCountPerApp,
                                TotalRecordsPerApp = taskCountPerApp,
                            };
                            progress.Report(progressEvent);
                            RaiseSyncProgressEvent(progressEvent);

                            // wait for all surveys and mobiles to sync
                            _syncTask = Task.WhenAll(surveyTasks.Concat(appTasks));
                            try
                            {
                                await _syncTask;
                            }
                            finally
                            {
                                // check for errors in syncing later
                                try
                                {
                                    // Errors from the end-of-sync notification are swallowed, so
                                    // they cannot replace the exception from the awaited sync.
                                    RaiseStatusChangedEvent(true);
                                }
                                catch { }
                            }
                        }
                    }
                    finally
                    {
                        // Both semaphores are disposed only after all record tasks have been
                        // awaited. When allCount is zero nothing was started, so disposing right
                        // away is harmless.
                        if (mediaSemaphore != null)
                        {
                            mediaSemaphore.Dispose();
                        }
                    }
                }
                finally
                {
                    if (recordSemaphore != null)
                    {
                        recordSemaphore.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Sync all unsynced surveys for a single app
        /// </summary>
        public async Task SyncAllAppsAsync(int appId, CancellationToken cancellationToken, string logInfo, IProgress<AllAppsSyncProgressEventArgs> progress)
        {
            // Shares _syncTask with the all-apps overload, so a running sync of any kind blocks
            // this one too.
            if (this._syncTask == null || this._syncTask.IsCompleted)
            {
                // The provider returns tuples without the app id. appId is prepended as Item1,
                // which shifts the other items up by one so they match the all-apps layout.
                var unsyncedSurveys = (await _surveyProvider.GetUnsyncedSurveyAnswersAsync(cancellationToken, appId))?.Select(s => Tuple.Create(appId, s.Item1, s.Item2, s.Item3, s.Item4)).ToList();
                // Mobile tuples get the same treatment: Item1 becomes appId, and the record moves
                // to Item2 as the upload code expects.
                var unsyncedMobapps = (await _mobappProvider.GetUnsyncedMobappsAsync(cancellationToken, appId))?.Select(m => Tuple.Create(appId, m.Item1, m.Item2)).ToList();
                // calculate item count
                var taskCountPerApp = new Dictionary<int, short>();
                var mediaCountPerApp = new Dictionary<int, short>();
                var completedRecordCountPerApp = new Dictionary<int, short>();
                var completedMediaCountPerApp = new Dictionary<int, short>();
                // In this overload every counter has at most one key, since every record shares
                // appId.
                if (unsyncedSurveys != null)
                {
                    foreach (var unsyncedSurvey in unsyncedSurveys)
                    {
                        // 1 task per record
                        if (taskCountPerApp.ContainsKey(unsyncedSurvey.Item1))
                        {
                            taskCountPerApp[unsyncedSurvey.Item1]++;
                        }
                        else
                        {
                            taskCountPerApp[unsyncedSurvey.Item1] = 1;
                        }

                        // media
                        if (unsyncedSurvey.Item2.ModuleFields != null && unsyncedSurvey.Item5.ModuleFieldValues != null)
                        {
                            ModuleFieldsHaveMedia(unsyncedSurvey, ref mediaCountPerApp);
                        }
                        SkinFieldsHaveMedia(unsyncedSurvey, ref mediaCountPerApp);

                        // secondary fields in question data
                        if (unsyncedSurvey.Item2.SecondaryFields != null)
                        {
                            foreach (var field in unsyncedSurvey.Item2.SecondaryFields.Where(f => f.Type.IsEqual("Media") || f.Type.IsEqual("Upload")))
                            {
                                foreach (var answer in unsyncedSurvey.Item5.Answers.Where(a => a.FieldId == field.Id))
                                {
                                    foreach (var secondaryField in answer.SecondaryFieldData)
                                    {
                                        foreach (var data in secondaryField.ValueDictionary.Where(d => d.Key.IsEqual("media") || d.Key.IsEqual("upload")))
                                        {
                                            if (!string.IsNullOrWhiteSpace(data.Value) && IsLocalPath(data.Value))
                                            {
                                                if (mediaCountPerApp.ContainsKey(unsyncedSurvey.Item1))
                                                {
                                                    mediaCountPerApp[unsyncedSurvey.Item1]++;
                                                }
                                                else
                                                {
                                                    mediaCountPerApp[unsyncedSurvey.Item1] = 1;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                if (unsyncedMobapps != null)
                {
                    foreach (var unsyncedSurvey in unsyncedMobapps)
                    {
                        // 1 task per record
                        if (taskCountPerApp.ContainsKey(unsyncedSurvey.Item1))
                        {
                            taskCountPerApp[unsyncedSurvey.Item1]++;
                        }
                        else
                        {
                            taskCountPerApp[unsyncedSurvey.Item1] = 1;
                        }

                        // media
                        foreach (var data in unsyncedSurvey.Item2.Fields.Where(f => f.Type.IsEqual("Media") || f.Type.IsEqual("Upload")).SelectMany(f => f.ValueDictionary))
                        {
                            if (!string.IsNullOrWhiteSpace(data.Value) && IsLocalPath(data.Value))
                            {
                                if (mediaCountPerApp.ContainsKey(unsyncedSurvey.Item1))
                                {
                                    mediaCountPerApp[unsyncedSurvey.Item1]++;
                                }
                                else
                                {
                                    mediaCountPerApp[unsyncedSurvey.Item1] = 1;
                                }
                            }
                        }
                    }
                }

                var allCount = (unsyncedSurveys?.Count ?? 0) + (unsyncedMobapps?.Count ?? 0);

                var recordSemaphore = new SemaphoreSlim(5);
                try
                {
                    var mediaSemaphore = new SemaphoreSlim(3);
                    try
                    {
                        // Unlike the all-apps overload, ToList below starts every record task
                        // right away, before the allCount check and before the first progress
                        // report.
                        var surveyTasks = new List<Task>();
                        var appTasks = new List<Task>();
                        if (unsyncedSurveys != null)
                        {
                            surveyTasks = unsyncedSurveys.Select(async (unsyncedSurvey) =>
                            {
                                var wasError = false;
                                // The five-slot limit still bounds how many of the already started
                                // records proceed at once.
                                await recordSemaphore.WaitAsync();
                                if (cancellationToken.IsCancellationRequested)
                                {
                                    recordSemaphore.Release();
                                    return;
                                }
                                try
                                {
                                    // get files for surveyrecord
                                    if (unsyncedSurvey.Item2.ModuleFields != null && unsyncedSurvey.Item5.ModuleFieldValues != null)
                                    {
                                        await SyncModuleFieldsMedia(unsyncedSurvey, logInfo, cancellationToken, progress, taskCountPerApp, mediaCountPerApp, completedMediaCountPerApp, mediaSemaphore);
                                    }
                                    if (cancellationToken.IsCancellationRequested) return;
                                    // get files specific to implementation
                                    await SyncSkinFieldsMedia(unsyncedSurvey, logInfo, cancellationToken, progress, taskCountPerApp, mediaCountPerApp, completedMediaCountPerApp, mediaSemaphore);
                                    if (cancellationToken.IsCancellationRequested) return;
                                    // sync secondary fields
                                    if (unsyncedSurvey.Item2.SecondaryFields != null)
                                    {
                                        foreach (var field in unsyncedSurvey.Item2.SecondaryFields.Where(f => f.Type.IsEqual("Media") || f.Type.IsEqual("Upload")))
                                        {
                                            foreach (var answer in unsyncedSurvey.Item5.Answers.Where(a => a.FieldId == field.Id))
                                            {
                                                foreach (var secondaryField in answer.SecondaryFieldData)
                                                {
                                                    foreach (var data in secondaryField.ValueDictionary.Where(d => d.Key.IsEqual("media") || d.Key.IsEqual("upload")))
                                                    {
                                                        if (!string.IsNullOrWhiteSpace(data.Value) && IsLocalPath(data.Value))
                                                        {
                                                            // A record slot is taken per file and released by
                                                            // the upload continuation, the same as in the
                                                            // all-apps overload.
                                                            await recordSemaphore.WaitAsync();
                                                            if (mediaSemaphore == null)
                                                            {
                                                                recordSemaphore.Release();
                                                                return;
                                                            }
                                                            await mediaSemaphore.WaitAsync(); // release in lambda
                                                            // The upload is not awaited. The per-app counters
                                                            // poll below is the only wait on it.
                                                            _intelligenceProvider.UploadFileAsync(data.Value, cancellationToken,
                                                                new Progress<HttpRequestProgress>(async progress2 => await SyncProgressEvent(progress2, logInfo, cancellationToken)))
                                                                .ContinueWith(async (uploadTask) =>
                                                                {
                                                                    mediaSemaphore.Release();
                                                                    recordSemaphore.Release();

                                                                    var mediaResponse = await CheckMediaResponse(uploadTask, unsyncedSurvey.Item5.RecordId);
                                                                    ReportCompletedMedia(unsyncedSurvey.Item1, ref completedMediaCountPerApp,
                                                                        mediaResponse.MediaId, mediaResponse.WasError);
                                                                    if (mediaResponse.WasError)
                                                                    {
                                                                        wasError = true;
                                                                    }
                                                                });
                                                            if (cancellationToken.IsCancellationRequested) return;
                                                        }
                                                        if (cancellationToken.IsCancellationRequested) return;
                                                    }
                                                    if (cancellationToken.IsCancellationRequested) return;
                                                }
                                                if (cancellationToken.IsCancellationRequested) return;
                                            }
                                            if (cancellationToken.IsCancellationRequested) return;
                                        }
                                    }
                                    // wait until all files have been sent
                                    while (mediaCountPerApp.ContainsKey(unsyncedSurvey.Item1) && completedMediaCountPerApp.ContainsKey(unsyncedSurvey.Item1) &&
                                        mediaCountPerApp[unsyncedSurvey.Item1] != completedMediaCountPerApp[unsyncedSurvey.Item1])
                                    {
                                        await Task.Delay(20);
                                        continue;
                                    }
                                    if (cancellationToken.IsCancellationRequested) return;

                                    // now that everything is setup, upload data
                                    var recordResponse = await _intelligenceProvider.CallApisslimAsync(Constants.APISSLIM_CHANNEL__SURVEYRECORDS, Constants.APISSLIM_CHANNEL__SURVEYRECORDS__CREATE,
                                        unsyncedSurvey.Item5, cancellationToken);
                                    if (cancellationToken.IsCancellationRequested) return;

                                    // The permalink is stored only for an "update" status from the
                                    // server.
                                    var permalink = recordResponse.Message.Status.IsEqual("update") ? recordResponse.Message.Permalink : null;

                                    // update local cache of record
                                    var surveyAnswer = new SurveyAnswer()
                                    {
                                        AnswerId = unsyncedSurvey.Item5.AnswerId,
                                        IsSync = true,
                                        PermaLink = permalink,
                                    };
                                    _surveyProvider.UpdateSurveyAnswer(surveyAnswer);
                                    if (cancellationToken.IsCancellationRequested) return;

                                    wasError = wasError || recordResponse.WasError;

                                    // update completed record count
                                    await recordSemaphore.WaitAsync(); // lock
                                    ReportCompletedRecord(unsyncedSurvey.Item1, ref completedRecordCountPerApp);
                                    if (cancellationToken.IsCancellationRequested) return;
                                    recordSemaphore.Release();
                                }
                                catch (WebException wex)
                                {
                                    ExceptionMessage(unsyncedSurvey.Item5.AppId, unsyncedSurvey.Item5.RecordId, wex);

                                    wasError = true;

                                    // A 403 is rethrown to fault the combined task, ending the
                                    // wait for the whole single-app sync.
                                    if (HttpStatusCode.Forbidden == (wex.Response as HttpWebResponse)?.StatusCode)
                                    {
                                        recordSemaphore.Release();
                                        throw (wex);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    ExceptionMessage(unsyncedSurvey.Item5.AppId, unsyncedSurvey.Item5.RecordId, ex);

                                    wasError = true;
                                }
                                finally
                                {
                                    // Written on every exit path, so each started record always
                                    // has its error flag stored.
                                    var surveyAnswer = new SurveyAnswer()
                                    {
                                        AnswerId = unsyncedSurvey.Item5.AnswerId,
                                        WasError = wasError,
                                    };
                                    _surveyProvider.UpdateSurveyAnswer(surveyAnswer);

                                    if (recordSemaphore != null)
                                    {
                                        recordSemaphore.Release();
                                    }
                                }
                            }).ToList();
                        }
                        if (unsyncedMobapps != null)
                        {
                            appTasks = unsyncedMobapps.Select(async (unsyncedMobapp) =>
                            {
                                var wasError = false;
                                await recordSemaphore.WaitAsync();
                                if (cancellationToken.IsCancellationRequested) { recordSemaphore.Release(); return; }
                                try
                                {
                                    // start media
                                    foreach (var field in unsyncedMobapp.Item2.Fields.Where(f => f.Type.IsEqual("Media") || f.Type.IsEqual("Upload")))
                                    {
                                        foreach (var data in field.ValueDictionary)
                                        {
                                            if (!string.IsNullOrWhiteSpace(data.Value) && IsLocalPath(data.Value))
                                            {
                                                // The mobile media flow here matches the all-apps
                                                // overload: a record slot plus a media slot per
                                                // file, both released in the continuation.
                                                await recordSemaphore.WaitAsync();
                                                if (cancellationToken.IsCancellationRequested)
                                                {
                                                    recordSemaphore.Release();
                                                    return;
                                                }
                                                if (mediaSemaphore == null)
                                                {
                                                    recordSemaphore.Release();
                                                    return;
                                                }
                                                await mediaSemaphore.WaitAsync();
                                                var mediaId = _intelligenceProvider.UploadFileAsync(data.Value, cancellationToken,
                                                    new Progress<HttpRequestProgress>(async progress2 =>
                                                        await SyncProgressEvent(progress2, logInfo, cancellationToken)))
                                                .ContinueWith(async delegate (Task<HttpResponseMessage> uploadTask)
                                                {
                                                    mediaSemaphore.Release();
                                                    recordSemaphore.Release();

                                                    var mediaResponse = await CheckMediaResponse(uploadTask, unsyncedMobapp.Item2.RecordId, unsyncedMobapp.Item2.TempRecordId);
                                                    // update completed media count
                                                    ReportCompletedMedia(unsyncedMobapp.Item1, ref completedMediaCountPerApp, mediaResponse.MediaId, mediaResponse.WasError);
                                                    if (mediaResponse.WasError)
                                                    {
                                                        wasError = true;
                                                    }
                                                });
                                            }
                                        }
                                    }
                                    if (cancellationToken.IsCancellationRequested) return;

                                    // wait until all files have been sent
                                    while (mediaCountPerApp.ContainsKey(unsyncedMobapp.Item1) && completedMediaCountPerApp.ContainsKey(unsyncedMobapp.Item1) &&
                                        mediaCountPerApp[unsyncedMobapp.Item1] != completedMediaCountPerApp[unsyncedMobapp.Item1])
                                    {
                                        await Task.Delay(20);
                                        continue;
                                    }
                                    if (cancellationToken.IsCancellationRequested) return;

                                    // now that everything is setup, upload data
                                    var identifier = DynamicPagesContainer.EDITXML_GUID;
                                    var values = MobappService.GetMobappByIdentifierInFieldList(unsyncedMobapp.Item2.Fields, identifier).Trim();
                                    if (string.IsNullOrWhiteSpace(values))
                                    {
                                        identifier = DynamicPagesContainer.CREATEXML_GUID;
                                        values = MobappService.GetMobappByIdentifierInFieldList(unsyncedMobapp.Item2.Fields, identifier).Trim();
                                    }
                                    var recordResponse = await _intelligenceProvider.CallApisslimAsync(Constants.APISSLIM_CHANNEL__MOBAPPS, Constants.APISSLIM_CHANNEL__MOBAPPS__CREATERECORD,
                                        unsyncedMobapp.Item2, identifier, CallingContext.Sync,
                                        cancellationToken);
                                    if (cancellationToken.IsCancellationRequested) return;

                                    var permalink = recordResponse.Message.Status.IsEqual("update") ? recordResponse.Message.Permalink : null;

                                    // update local cache of record
                                    await _mobappProvider.UpdateMobappRecordAsync(recordResponse.Message.RecordId, permalink, cancellationToken);
                                    if (cancellationToken.IsCancellationRequested) return;

                                    wasError = wasError || recordResponse.WasError;

                                    // update completed record count
                                    await recordSemaphore.WaitAsync(); // lock
                                    ReportCompletedRecord(unsyncedMobapp.Item1, ref completedRecordCountPerApp);
                                    if (cancellationToken.IsCancellationRequested) return;
                                    recordSemaphore.Release();
                                }
                                catch (WebException wex)
                                {
                                    ExceptionMessage(unsyncedMobapp.Item2.AppId, unsyncedMobapp.Item2.RecordId, wex);

                                    wasError = true;

                                    if (HttpStatusCode.Forbidden == (wex.Response as HttpWebResponse)?.StatusCode)
                                    {
                                        recordSemaphore.Release();
                                        throw (wex);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    ExceptionMessage(unsyncedMobapp.Item2.AppId, unsyncedMobapp.Item2.RecordId, ex);

                                    wasError = true;
                                }
                                finally
                                {
                                    // CancellationToken.None ensures the error flag is written
                                    // even after cancellation.
                                    await _mobappProvider.MarkAsErroredAsync(unsyncedMobapp.Item2.RecordId, wasError, CancellationToken.None);

                                    if (recordSemaphore != null)
                                    {
                                        recordSemaphore.Release();
                                    }
                                }
                            }).ToList();
                        }

                        // Only reports and awaits when records exist. The tasks already started by
                        // ToList are not awaited when allCount is zero, but that count is zero
                        // only when both lists are empty or null.
                        if (allCount > 0)
                        {
                            RaiseStatusChangedEvent(false);

                            // report on progress
                            var progressEvent = new AllAppsSyncProgressEventArgs()
                            {
                                CompletedMediaPerApp = completedMediaCountPerApp,
                                CompletedRecordsPerApp = completedRecordCountPerApp,
                                TotalMediaPerApp = mediaCountPerApp,
                                TotalRecordsPerApp = taskCountPerApp,
                            };
                            progress.Report(progressEvent);
                            RaiseSyncProgressEvent(progressEvent);

                            // wait for all surveys and mobiles to sync
                            _syncTask = Task.WhenAll(surveyTasks.Concat(appTasks));
                            try
                            {
                                await _syncTask;
                            }
                            finally
                            {
                                // check for errors in syncing later
                                try
                                {
                                    RaiseStatusChangedEvent(true);
                                }
                                catch { }
                            }
                        }
                    }
                    finally
                    {
                        if (mediaSemaphore != null)
                        {
                            mediaSemaphore.Dispose();
                        }
                    }
                }
                finally
                {
                    if (recordSemaphore != null)
                    {
                        recordSemaphore.Dispose();
                    }
                }
            }
        }
    }
}
