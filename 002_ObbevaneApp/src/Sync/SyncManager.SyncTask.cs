/*
 * Uploads one queued survey record and then its image and signature media, updating local storage
 * along the way. The record save runs while holding recordSemaphore. Its result supplies a queue
 * id, the server record id, an option id list and log sids. For a record that had no id, the
 * option ids are mapped to answer temp ids and stored locally before any media is sent. Media from
 * module fields, answer fields and secondary field rows is then uploaded, each upload holding
 * mediaSemaphore and checked with ValidateImage. A final local update records whether every upload
 * succeeded, and only in that case is ResolveLog called with the log sids.
 */
using Obbevan.eApp.Entities;
using Obbevan.eApp.Services;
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
        /// Item1 supplies the field definitions and survey id, Item2 the name sent with the save,
        /// Item3 the record id, and Item4 the answers, field values and secondary rows whose media
        /// is uploaded.
        /// </summary>
        private async Task SyncTask(Tuple<Survey, SurveyParent, SurveyRecordPrimitives, SurveyRecord, long> tuple)
        {
            // This is read before the save result overwrites Item3.Id, so it reflects whether the
            // record had an id before this sync.
            var needInsert = false;
            if (tuple.Item3.Id == 0)
                needInsert = true;
            var answerIds = "";
            // The wait sits outside the try, so a cancelled wait throws out of the method without
            // a Release; the finally below only runs once the semaphore is held.
            await recordSemaphore.WaitAsync(cancellationToken);
            int queueId = -1;
            string logSids = "0,0";
            // A local copy lets the ping substitution change only this request's log text and not
            // the shared field.
            string logInfo = this.logInfo;
            // The empty placeholder is filled with the current ping; if GetPing throws, the
            // placeholder is sent unchanged.
            if (logInfo.Contains("<Ping></Ping>"))
            {
                try
                {
                    var ping = await _appService.GetPing(CancellationToken.None);
                    logInfo = logInfo.Replace("<Ping></Ping>", "<Ping>" + ping + "</Ping>");
                }
                catch { }
            }
            try
            {
                try
                {
                    // Going offline here is caught by the catches below, so queueId stays -1 and
                    // the method returns without touching the record.
                    if (!_appProvider.GetAppOnline())
                        throw new TaskCanceledException("Sevice Not Available");
                    // The result carries the queue id, the record id, a comma-separated
                    // option id list and the log sids used by every media upload and by
                    // ResolveLog.
                    var result = await _surveyService.SaveSurveyAnswerAsync(tuple.Item2.Name, tuple.Item3, tuple.Item1, tuple.Item4, logInfo, cancellationToken);
                    if (result == null)
                    {
                        // queueId stays -1 on any failure, which is the signal below to skip the
                        // local save and all media.
                        queueId = -1;
                        throw new TaskCanceledException("Service Not Available");
                    }
                    queueId = result.Item1;
                    tuple.Item3.Id = result.Item2;
                    answerIds = result.Item3;
                    logSids = result.Item4;
                    // The per-app record counter only rises after a non-null save result, so
                    // failed saves never count as completed.
                    completedRecordCountPerApp[appId]++;
                    // The progress args are built from the four per-app dictionaries, and the same
                    // args go to both the progress reporter and the event.
                    var eventArgs = new AllAppsSyncProgressEventArgs { CompletedMediaPerApp = completedMediaCountPerApp, CompletedRecordsPerApp = completedRecordCountPerApp, TotalMediaPerApp = mediaCountPerApp, TotalRecordsPerApp = taskCountPerApp };
                    this.progress.Report(eventArgs);
                    RaiseSyncProgressEvent(eventArgs);
                }
                catch (TaskCanceledException) { }
                catch (Exception) { }
            }
            finally
            {
                // Released before any media work, so other records can start saving while this one
                // uploads images.
                recordSemaphore.Release();
            }
            // Without a queue id there is nothing to attach images to, and the record stays
            // unsynced locally.
            if (queueId == -1)
                return;
            // These stay null when the record already had an id, and null is what both
            // UpdateSurveyRecordAsync calls then receive.
            Dictionary<string, int> dictOptionIds = null;
            Dictionary<string, int> dictRatingValueIds = null;
            if (needInsert)
            {
                dictOptionIds = new Dictionary<string, int>();
                dictRatingValueIds = new Dictionary<string, int>();

                // answerIds holds one entry per answer, in the same order as Item4.Answers; index i
                // maps entry i to answer i. For example "12,,7|3" gives 12 for answer 0, skips
                // answer 1 and gives 7 for answer 2.
                string[] optionIds = answerIds.Split(',');

                for (int i = 0; i < optionIds.Length; i++)
                {
                    // Empty entries leave their answer without an option id, but the index still
                    // advances so later entries keep their positions.
                    if (optionIds[i] != "")
                    {
                        // A list with more entries than answers throws on Answers[i]; the empty
                        // catch drops that entry.
                        try
                        {
                            if (optionIds[i].Contains("|"))
                            {
                                var t = optionIds[i].Split('|');
                                // Only t[0] is used, because the loop breaks as soon as j reaches
                                // 1.
                                for (int j = 0; j < t.Length; j++)
                                {
                                    if (j != 0)
                                        break;
                                    int temp = 0;
                                    // A part that fails to parse is stored as 0, not skipped.
                                    Int32.TryParse(t[j], out temp);
                                    // Two answers with the same TempId end with the later entry's
                                    // value.
                                    dictOptionIds[tuple.Item4.Answers[i].TempId] = temp;
                                }
                            }
                            else
                            {
                                int temp = 0;
                                Int32.TryParse(optionIds[i], out temp);
                                dictOptionIds[tuple.Item4.Answers[i].TempId] = temp;
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            // The record is stored with its server id and option ids before any media, passing
            // false as the last argument; the final call after the uploads passes the real
            // outcome.
            await _surveyProvider.UpdateSurveyRecordAsync(tuple.Item3, tuple.Item1.Id, dictOptionIds, dictRatingValueIds, false).ConfigureAwait(true);
            // Starts true, and any media that is missing, fails to upload or fails validation sets
            // it false for the whole record.
            var success = true;

            // Module field media is skipped entirely when either the definitions or the values are
            // null.
            if (tuple.Item1.ModuleFields != null && tuple.Item4.ModuleFieldValues != null)
            {
                // Image and signature fields carry media. Module field images are uploaded with
                // answer id -1 and secondary index -1.
                foreach (var field in tuple.Item1.ModuleFields.Where(x => x.Type == FieldType.Image || x.Type == FieldType.Signature))
                {
                    // Values are matched to the field by comparing the key with the field id as a
                    // string.
                    foreach (var val in tuple.Item4.ModuleFieldValues.Where(x => x.Key == field.Id.ToString()))
                    {
                        // Blank values and ones IsLocalPath rejects are skipped without touching
                        // success, so they do not count as failures.
                        if (string.IsNullOrWhiteSpace(val.Value) || !IsLocalPath(val.Value))
                            continue;
                        // This wait uses CancellationToken.None, while the answer and secondary
                        // loops pass cancellationToken; there a cancelled wait throws out of the
                        // method before the final record update.
                        await mediaSemaphore.WaitAsync(CancellationToken.None);
                        string mediaResult = null;
                        // A fresh GUID per upload is sent with the image and later passed to
                        // ValidateImage to check that upload.
                        var id = Guid.NewGuid();
                        string identifier = id.ToString();
                        try
                        {
                            var image = await _imageLoader.GetImageBytesAsync(val.Value);
                            // A missing or empty local file is skipped and fails the record, as it
                            // was not uploaded; the finally still releases the semaphore.
                            if (image == null || image.Length == 0)
                            {
                                success = false;
                                continue;
                            }

                            // Connectivity is checked again for every image, so going offline
                            // mid-record fails only the remaining uploads.
                            if (!_appProvider.GetAppOnline())
                                throw new TaskCanceledException("Sevice Not Available");

                            mediaResult = await _surveyService.SaveMediaAsync(queueId, -1, -1, val.Key, identifier, logSids, image, cancellationToken);

                            // The media counter rises once SaveMediaAsync returns, even if it
                            // returned null; validation happens afterwards.
                            completedMediaCountPerApp[appId]++;
                            var eventArgs = new AllAppsSyncProgressEventArgs { CompletedMediaPerApp = completedMediaCountPerApp, CompletedRecordsPerApp = completedRecordCountPerApp, TotalMediaPerApp = mediaCountPerApp, TotalRecordsPerApp = taskCountPerApp };
                            this.progress.Report(eventArgs);
                            RaiseSyncProgressEvent(eventArgs);
                        }
                        catch (TaskCanceledException)
                        {
                            success = false;
                        }
                        catch (Exception)
                        {
                            success = false;
                        }
                        finally
                        {
                            mediaSemaphore.Release();
                        }
                        // The local path is only replaced when the upload returned a result and
                        // the server validates the identifier; validation runs after the semaphore
                        // is released.
                        if (mediaResult != null && await _appService.ValidateImage(identifier, CancellationToken.None))
                            await _surveyProvider.UpdateMediaPath(mediaResult, val.Key, null, null, tuple.Item3, tuple.Item1.Id);
                        else
                            success = false;
                        mediaResult = null;
                        identifier = null;
                    }
                }
            }

            // Unlike module and secondary fields, Fields is not null-checked before filtering.
            foreach (var field in tuple.Item1.Fields.Where(x => x.Type == FieldType.Image || x.Type == FieldType.Signature))
            {
                foreach (var a in tuple.Item4.Answers)
                {
                    // Each answer's own FieldData is searched, so one field definition can yield
                    // an upload per answer.
                    foreach (var val in a.FieldData.Where(x => x.Key == field.Id.ToString()))
                    {
                        if (string.IsNullOrWhiteSpace(val.Value) || !IsLocalPath(val.Value))
                            continue;
                        await mediaSemaphore.WaitAsync(cancellationToken);
                        string mediaResult = null;
                        var id = Guid.NewGuid();
                        string identifier = id.ToString();
                        try
                        {
                            var image = await _imageLoader.GetImageBytesAsync(val.Value);
                            if (image == null || image.Length == 0)
                            {
                                success = false;
                                continue;
                            }
                            if (!_appProvider.GetAppOnline())
                                throw new TaskCanceledException("Sevice Not Available");
                            // The answer's server id is used when it has one, otherwise its
                            // question id; for example Id 0 with Question.Id 42 sends 42.
                            mediaResult = await _surveyService.SaveMediaAsync(queueId, a.Id == 0 ? a.Question.Id : a.Id, -1, val.Key, identifier, logSids, image, cancellationToken);
                            completedMediaCountPerApp[appId]++;
                            var eventArgs = new AllAppsSyncProgressEventArgs { CompletedMediaPerApp = completedMediaCountPerApp, CompletedRecordsPerApp = completedRecordCountPerApp, TotalMediaPerApp = mediaCountPerApp, TotalRecordsPerApp = taskCountPerApp };
                            this.progress.Report(eventArgs);
                            RaiseSyncProgressEvent(eventArgs);
                        }
                        catch (TaskCanceledException)
                        {
                            success = false;
                        }
                        catch (Exception)
                        {
                            success = false;
                        }
                        finally
                        {
                            mediaSemaphore.Release();
                        }
                        if (mediaResult != null && await _appService.ValidateImage(identifier, CancellationToken.None))
                            await _surveyProvider.UpdateMediaPath(mediaResult, val.Key, null, a, tuple.Item3, tuple.Item1.Id);
                        else
                            success = false;
                        mediaResult = null;
                        identifier = null;
                    }
                }
            }

            if (tuple.Item1.SecondaryFields != null)
            {
                foreach (var field in tuple.Item1.SecondaryFields.Where(x => x.Type == FieldType.Image || x.Type == FieldType.Signature))
                {
                    // Answers without secondary data are skipped.
                    foreach (var a in tuple.Item4.Answers.Where(y => y.SecondaryFieldData != null))
                    {
                        // secId is the row's position within this answer's SecondaryFieldData,
                        // restarting at 0 for each answer and each field.
                        int secId = 0;
                        foreach (var sec in a.SecondaryFieldData)
                        {
                            foreach (var val in sec.ValueDictionary.Where(x => x.Key == field.Id.ToString()))
                            {
                                if (string.IsNullOrWhiteSpace(val.Value) || !IsLocalPath(val.Value))
                                    continue;
                                await mediaSemaphore.WaitAsync(cancellationToken);
                                string mediaResult = null;
                                var id = Guid.NewGuid();
                                string identifier = id.ToString();
                                try
                                {
                                    var image = await _imageLoader.GetImageBytesAsync(val.Value);
                                    if (image == null || image.Length == 0)
                                    {
                                        success = false;
                                        continue;
                                    }
                                    if (!_appProvider.GetAppOnline())
                                        throw new TaskCanceledException("Sevice Not Available");
                                    // The third secondary row of an answer is sent with secId 2,
                                    // whether or not the earlier rows held any media.
                                    mediaResult = await _surveyService.SaveMediaAsync(queueId, a.Id == 0 ? a.Question.Id : a.Id, secId, val.Key, identifier, logSids, image, cancellationToken);
                                    completedMediaCountPerApp[appId]++;
                                    var eventArgs = new AllAppsSyncProgressEventArgs { CompletedMediaPerApp = completedMediaCountPerApp, CompletedRecordsPerApp = completedRecordCountPerApp, TotalMediaPerApp = mediaCountPerApp, TotalRecordsPerApp = taskCountPerApp };
                                    this.progress.Report(eventArgs);
                                    RaiseSyncProgressEvent(eventArgs);
                                }
                                catch (TaskCanceledException)
                                {
                                    success = false;
                                }
                                catch (Exception)
                                {
                                    success = false;
                                }
                                finally
                                {
                                    mediaSemaphore.Release();
                                }
                                if (mediaResult != null && await _appService.ValidateImage(identifier, CancellationToken.None))
                                    await _surveyProvider.UpdateMediaPath(mediaResult, val.Key, sec, a, tuple.Item3, tuple.Item1.Id);
                                else
                                    success = false;
                                mediaResult = null;
                                identifier = null;
                            }
                            // Reached after every row, including rows whose values were all
                            // skipped, so the index always matches the row's position.
                            secId++;
                        }
                    }
                }
            }
            // This second update passes the overall media outcome for the record.
            await _surveyProvider.UpdateSurveyRecordAsync(tuple.Item3, tuple.Item1.Id, dictOptionIds, dictRatingValueIds, success).ConfigureAwait(false);

            // The log is only resolved when every media upload succeeded; a ResolveLog failure is
            // swallowed and leaves the stored record unchanged.
            if (success)
            {
                try
                {
                    await _appService.ResolveLog(logSids, CancellationToken.None);
                }
                catch { }
            }
            dictOptionIds = null;
            dictRatingValueIds = null;
        }
    }
}
