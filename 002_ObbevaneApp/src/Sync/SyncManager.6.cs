using Obbevan.eApp.DataEntry;
using Obbevan.eApp.DataEntry.Web;
using Obbevan.eApp.DataEntry.Web.DTO;
using Obbevan.eApp.Entities;
using Obbevan.eApp.Forms.Mobilize;
using Obbevan.eApp.Logging;
using Obbevan.eApp.Resources;
using Obbevan.eApp.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Obbevan.eApp.Sync
{
    public partial class SyncManager
    {
        /// <summary>
        /// Uploads every unsynced survey answer and mobile form record of one app, at most five
        /// records at a time, and saves a Sync or ErrorSync transaction for each. Returns at once
        /// when another sync is still running.
        /// </summary>
        public async Task SyncApp(string logInfo, int appId, CancellationToken cancellationToken, IProgress<AllAppsSyncProgressEventArgs> progress = null)
        {
            // The guard covers only a task that is already stored in _syncTask. _syncTask is
            // assigned further down, after the provider queries, so two calls that start close
            // together can both pass this check.
            if (_syncTask != null && !_syncTask.IsCompleted) //Single app sync or all app sync already running, don't start new one
                return;

            //Get all records and media that needs to be synced
            var surveyRecords = await _surveyProvider.GetUnsyncedSurveyAnswersAsync(appId, cancellationToken);
            var mobappRecords = await _mobappProvider.GetUnsyncedMobappsAsync(appId, cancellationToken);

            // Each dictionary holds only appId, so the same progress event args shape serves this
            // single app. The counters are short, so they wrap past 32767.
            var taskCountPerApp = new Dictionary<int, short> { { appId, 0 } };
            var mediaCountPerApp = new Dictionary<int, short> { { appId, 0 } };
            var completedRecordCountPerApp = new Dictionary<int, short> { { appId, 0 } };
            var completedMediaCountPerApp = new Dictionary<int, short> { { appId, 0 } };

            //Get pending tasks and media counts
            if (surveyRecords != null)
            {
                foreach (var record in surveyRecords)
                {
                    taskCountPerApp[appId]++;
                    // Module fields are counted only when both the field list and the value map
                    // exist. The primary Fields and Answers below are read without a null check.
                    if (record.Item1.ModuleFields != null && record.Item4.ModuleFieldValues != null)
                        foreach (var field in record.Item1.ModuleFields.Where(p => p.Type == FieldConstants.File))
                            foreach (var data in record.Item4.ModuleFieldValues.Where(p => p.Key == field.Name))
                                if (!string.IsNullOrWhiteSpace(data.Value) && IsLocalPath(data.Value))
                                    mediaCountPerApp[appId]++;

                    // A file value counts as pending media only when it is non-blank and
                    // IsLocalPath accepts it. For example, two answers that each hold a local path
                    // for one file field add 2.
                    foreach (var field in record.Item1.Fields.Where(p => p.Type == FieldConstants.File))
                        foreach (var answer in record.Item4.Answers)
                            foreach (var data in answer.FieldData.Where(p => p.Key == field.Name))
                                if (!string.IsNullOrWhiteSpace(data.Value) && IsLocalPath(data.Value))
                                    mediaCountPerApp[appId]++; //Add # of media fields that exist
                    if (record.Item1.SecondaryFields != null)
                        foreach (var field in record.Item1.SecondaryFields.Where(p => p.Type == FieldConstants.File))
                            foreach (var answer in record.Item4.Answers.Where(p => p.SecondaryFieldData != null))
                                foreach (var secField in answer.SecondaryFieldData)
                                    foreach (var data in secField.ValueDictionary.Where(p => p.Key == field.Name))
                                        if (!string.IsNullOrWhiteSpace(data.Value) && IsLocalPath(data.Value))
                                            mediaCountPerApp[appId]++;
                }
            }

            if (mobappRecords != null)
            {
                foreach (var record in mobappRecords)
                {
                    taskCountPerApp[appId]++;
                    foreach (var data in record.Item1.Fields.Where(p => p.Type == FieldConstants.File).SelectMany(field => record.Item2.FieldData.Where(p => p.Key == field.Name))) //Add # of media fields that exist in Mobapps
                    {
                        if (!string.IsNullOrWhiteSpace(data.Value) && IsLocalPath(data.Value))
                            mediaCountPerApp[appId]++;
                    }
                }
            }

            // This overwrites the per-record increments with the same total, for example 3 surveys
            // plus 2 mobile forms gives 5.
            taskCountPerApp[appId] = (short)((surveyRecords?.Count ?? 0) + (mobappRecords?.Count ?? 0));

            //Throttle concurrency
            var recordSemaphore = new SemaphoreSlim(5);
            var mediaSemaphore = new SemaphoreSlim(3);

            using (recordSemaphore)
            using (mediaSemaphore)
            {
                IEnumerable<Task> allUploads = new List<Task>();
                if (surveyRecords != null)
                {
                    // Select is lazy. No upload starts until Task.WhenAll enumerates allUploads.
                    allUploads = surveyRecords.Select(async record =>
                    {
                        // The 30 ms timeout returns false when it expires, and that result is
                        // ignored, so a record can proceed without a slot. The finally block still
                        // calls Release, which can push the count above 5.
                        await recordSemaphore.WaitAsync(30);
                        Guid guid = new Guid();
                        try
                        {
                            try
                            {
                                var mediaCollection = await PrepareMediaFilesInRecord(record.Item4, record.Item1, record.Item1.Fields);
                                if (record.Item1.SecondaryFields != null)
                                    mediaCollection.AddRange(await PrepareMediaFilesInRecord(record.Item4, record.Item1, record.Item1.SecondaryFields));

                                WebResult result;

                                // A record that already has a non-empty FormInstanceId is sent
                                // under that id. Otherwise the server result supplies the id.
                                if (record.Item4.FormInstanceId.HasValue && record.Item4.FormInstanceId.Value != Guid.Empty)
                                {
                                    result = await ArbutusServiceGateway.Instance.SendFormMultipart(logInfo,
                                    record.Item4.SurveyId.ToString(),
                                    record.Item4.FormInstanceId.Value.ToString(),
                                    record.Item4.Answers.First().SurveyAnswerId.ToString(),
                                    mediaCollection, true, record.Item1.ModuleFields == null);

                                    guid = record.Item4.FormInstanceId.Value;
                                }
                                else
                                {
                                    result = await ArbutusServiceGateway.Instance.SendFormMultipartWithTimeOut(logInfo,
                                        record.Item4.SurveyId.ToString(),
                                        record.Item4.FormInstanceId.HasValue ? record.Item4.FormInstanceId.Value.ToString() : string.Empty,
                                        record.Item4.Answers.First().SurveyAnswerId.ToString(),
                                        mediaCollection, true, record.Item1.ModuleFields == null, 5);

                                    guid = new Guid(result.InstanceId.ToString()); ;
                                }

                                // EnsureSuccess runs before the transaction is saved, so a failed
                                // send is recorded as ErrorSync with the exception message.
                                result.EnsureSuccess();

                                await _surveyProvider.SaveFormTransactionAsync(new int[] { record.Item4.SurveyAnswerId.Value },
                                    new int[0],
                                    new TransactionResult { Value = result.FormId.Value, Type = Transaction.Sync, Guid = guid },
                                    cancellationToken, appId);
                            }
                            catch (Exception ex)
                            {
                                await _surveyProvider.SaveFormTransactionAsync(new int[] { record.Item4.SurveyAnswerId.Value },
                                    new int[0],
                                    new TransactionResult { Type = Transaction.ErrorSync, Value = ex.Message },
                                    cancellationToken, appId);
                            }

                            // This runs after both the success path and the error path. The
                            // increments are not synchronized, even though the tasks run
                            // concurrently.
                            ++completedRecordCountPerApp[appId];
                        }
                        finally
                        {
                            recordSemaphore.Release();
                        }
                        // Cancellation is checked only after the record has been recorded and its
                        // slot released, so a record in flight still gets its transaction saved.
                        cancellationToken.ThrowIfCancellationRequested();
                    });
                }

                if (mobappRecords != null)
                {
                    allUploads = allUploads.Concat(mobappRecords.Select(async record =>
                    {
                        // The same shared semaphore throttles survey records and mobile form
                        // records together.
                        await recordSemaphore.WaitAsync(30);
                        try
                        {
                            try
                            {
                                var mediaCollection = await PrepareMediaFilesInMobApp(record.Item2, record.Item1.Fields);
                                var result = await new MobileFormsService().SendFormMultipart(logInfo,
                                    MobileApp.Create(record.Item1, new Skin() { AppId = 0, SkinId = 0, Owner = 0 }),
                                    mediaCollection);
                                // The transaction Guid is parsed from ClientId. A ClientId that is
                                // not a valid Guid throws, and that record is saved as ErrorSync
                                // instead.
                                await _mobappProvider.SaveFormTransactionAsync(record.Item2.Id, new TransactionResult { Value = 1337, Type = Transaction.Sync, Guid = new Guid(record.Item2.ClientId) }, cancellationToken, appId);
                            }
                            finally
                            {
                                // Here the slot is released before the error transaction is saved,
                                // unlike the survey path.
                                recordSemaphore.Release();
                            }
                        }
                        catch (Exception ex)
                        {
                            await _mobappProvider.SaveFormTransactionAsync(record.Item2.Id, new TransactionResult { Type = Transaction.ErrorSync, Value = ex.Message }, cancellationToken, appId);
                        }

                        ++completedRecordCountPerApp[appId];
                        cancellationToken.ThrowIfCancellationRequested();
                    }));
                }

                //Start UI sync indicator if needed
                if (taskCountPerApp[appId] > 0)
                {
                    // Exceptions from event handlers are swallowed so that the sync itself still
                    // runs. Passing false signals that syncing has become unavailable while
                    // uploads are in progress.
                    try { RaiseStatusChangedEvent(false); } catch { }

                    //Notify the UI with progress
                    var progressEventArgs = new AllAppsSyncProgressEventArgs
                    {
                        CompletedMediaPerApp = completedMediaCountPerApp,
                        CompletedRecordsPerApp = completedRecordCountPerApp,
                        TotalMediaPerApp = mediaCountPerApp,
                        TotalRecordsPerApp = taskCountPerApp,
                    };
                    // The dictionaries are passed by reference, so receivers see the counts change
                    // as uploads complete.
                    progress?.Report(progressEventArgs);
                    RaiseSyncProgressEvent(progressEventArgs);

                    // When there is nothing to upload, no task is ever started and no status event
                    // is raised.
                    this._syncTask = Task.WhenAll(allUploads);
                    try
                    {
                        await _syncTask; //Wait for all sync tasks to finish
                    }
                    finally
                    {
                        // Sync is reported as available again even when the uploads fault or are
                        // cancelled.
                        try { RaiseStatusChangedEvent(true); } catch { }
                    }
                }
            }
        }
    }
}
