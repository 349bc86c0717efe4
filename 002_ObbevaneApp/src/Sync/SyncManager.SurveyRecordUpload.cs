#pragma warning disable 1591

namespace Obbevan.eApp.Sync
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http;
    using System.Threading.Tasks;
    using Entities;
    using Newtonsoft.Json;
    using Services;
    using Newtonsoft.Json.Converters;
    using System.Runtime.InteropServices;

    public partial class SyncManager
    {
        /// <summary>
        /// The tuple holds, in order: the app key for the per-app counters, the survey definition,
        /// the parent (only its Name is read), the record's stored primitives whose Id is 0 for a
        /// record the server has not seen, and the record with its answers and field values.
        /// </summary>
        private async Task UploadSurveyRecord(Tuple<int, Survey, SurveyParent, SurveyRecordPrimitives, SurveyRecord> tuple)
        {
            // If it's a new record then need to upload information
            bool needToUpdateAnswerIds = tuple.Item4.Id == 0;
            // Filled from the server reply; it stays empty when the reply is missing, because that
            // case throws before it is read.
            string answerIds = "";

            // The caller holds a recordSemaphore slot for the whole call, which limits how many
            // records are uploaded at the same time.

            int queueId = -1;
            // Replaced by the server's log ids before any use.
            string logSids = "0,0";

            // add ping
            string logPing = this.logInfo;
            if (logPing.Contains("<Ping></Ping>"))
            {
                int ping = -1;
                try
                {
                    // If the ping call fails, the empty tag is sent as it is and the upload still
                    // goes ahead.
                    ping = await this._appService.GetPing();
                    // For example, a ping of 42 turns the tag into "<Ping>42</Ping>".
                    logPing = logPing.Replace("<Ping></Ping>", "<Ping>" + ping + "</Ping>");
                }
                catch
                {
                    //do nothing
                }
            }
            // The reply is read as queue id, server record id, comma-separated answer ids and log
            // ids, in that order.
            var record =
                await
                this._surveyService.SaveSurveyAnswerAsync(
                    tuple.Item3.Name,
                    tuple.Item4,
                    tuple.Item2,
                    tuple.Item5,
                    logPing,
                    this.cancellationToken);
            // A null result means the server did not store the record. It is raised as a cancellation
            // so callers treat it like any other stopped sync.
            if (record == null)
            {
                queueId = -1;
                throw new TaskCanceledException("Service Not Available");
            }

            queueId = record.Item1;
            // The record's Id is set before the answer-id check below, which is why
            // needToUpdateAnswerIds was captured at the start.
            tuple.Item4.Id = record.Item2;
            answerIds = record.Item3;
            logSids = record.Item4;
            // The record counts as completed here, before any media upload and even when the queue
            // id ends the method just below.
            if (this.completedRecordCountPerApp.ContainsKey(tuple.Item1))
            {
                this.completedRecordCountPerApp[tuple.Item1]++;
            }
            else
            {
                this.completedRecordCountPerApp[tuple.Item1] = 1;
            }

            // Each report carries both counters together with the totals, so a listener can show
            // record and media progress against the same per-app figures.
            AllAppsSyncProgressEventArgs p = new AllAppsSyncProgressEventArgs
                                                 {
                                                     CompletedMediaPerApp =
                                                         this.completedMediaCountPerApp,
                                                     CompletedRecordsPerApp =
                                                         this.completedRecordCountPerApp,
                                                     TotalMediaPerApp = this.mediaCountPerApp,
                                                     TotalRecordsPerApp = this.taskCountPerApp,
                                                 };
            this.progress.Report(p);
            this.RaiseSyncProgressEvent(p);

            // Without a queue id no media can be attached, so the record keeps its new Id but is
            // not saved locally again.
            if (queueId == -1)
            {
                return;
            }

            //update record with primary answers
            Dictionary<string, int> parentPicklistAnswers = null;
            Dictionary<string, int> parentPicklistTagAnswers = null;

            // Only a new record gets answer ids back in a form used here; for an existing record
            // both dictionaries stay null and are passed on as null.
            if (needToUpdateAnswerIds)
            {
                parentPicklistAnswers = new Dictionary<string, int>();
                parentPicklistTagAnswers = new Dictionary<string, int>();
                // Entry i belongs to Answers[i]. For "101,,205|7", answer 0 maps to 101, answer 1
                // is skipped, and answer 2 maps to 205.
                string[] picklistAnswers = answerIds.Split(',');
                for (int i = 0; i < picklistAnswers.Length; i++)
                {
                    if (picklistAnswers[i] != "")
                    {
                        // An entry with no matching answer, or an answer with a null TempId,
                        // throws here; the catch drops that entry and parsing goes on with the
                        // next.
                        try
                        {
                            if (picklistAnswers[i].Contains("|"))
                            {
                                // Only the part before the first bar is used, and the loop stops
                                // after it, so the tag part is never stored and
                                // parentPicklistTagAnswers stays empty.
                                string[] answerWithTags = picklistAnswers[i].Split('|');
                                for (int k = 0; k < answerWithTags.Length; k++)
                                {
                                    if (k == 0)
                                    {
                                        int pickListAnswerID = 0;
                                        // A non-numeric entry makes TryParse leave 0, so that
                                        // answer is mapped to id 0.
                                        int.TryParse(answerWithTags[k], out pickListAnswerID);
                                        parentPicklistAnswers[tuple.Item5.Answers[i].TempId] = pickListAnswerID;
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                int pickListAnswerID = 0;
                                int.TryParse(picklistAnswers[i], out pickListAnswerID);
                                parentPicklistAnswers[tuple.Item5.Answers[i].TempId] = pickListAnswerID;
                            }
                        }
                        catch
                        {
                            //Noting to do
                        }
                    }
                }

                // The answers take their server ids as well, which UpdateMediaPath below matches
                // their stored values by.
                foreach (var answer in tuple.Item5.Answers.Where(a => a.TempId != null && parentPicklistAnswers.ContainsKey(a.TempId)))
                {
                    // Answers whose TempId was not in the reply keep their current Id, which
                    // matters for the answer.Id == 0 fallback in the media uploads below.
                    answer.Id = parentPicklistAnswers[answer.TempId];
                }
            }

            // Saves the new record id and answer ids before any media upload, with false in the
            // last slot; the closing call below writes the same record again with the real
            // outcome.
            await
                this._surveyProvider.UpdateSurveyRecordAsync(
                    tuple.Item4,
                    tuple.Item2.Id,
                    parentPicklistAnswers,
                    parentPicklistTagAnswers,
                    false).ConfigureAwait(true);

            //save answers
            bool savedSurveyAnswers = true;
            // save fields of record
            if (tuple.Item2.ModuleFields != null && tuple.Item5.ModuleFieldValues != null)
            {
                // Only image and signature fields are scanned, and only values that point to a local
                // file are uploaded. A value that is already a server path is skipped, so running
                // the sync again does not upload it twice.
                foreach (var field in tuple.Item2.ModuleFields.Where(f => f.Type == FieldType.Image || f.Type == FieldType.Signature))
                {
                    // These values belong to the record, not to an answer, so their upload below
                    // passes -1 for both the answer and the row.
                    foreach (var fieldData in
                        tuple.Item5.ModuleFieldValues.Where(fd => fd.Key == field.Id))
                    {
                        if (string.IsNullOrWhiteSpace(fieldData.Value) || !SyncManager.IsLocalPath(fieldData.Value))
                        {
                            continue;
                        }

                        // If the token is cancelled, this wait throws before the try, so the
                        // method ends with no slot taken and the closing record update is not run.
                        await this.mediaSemaphore.WaitAsync(this.cancellationToken);
                        string filePath = null;
                        // A fresh guid per file lets the server confirm this exact upload later.
                        string guid = System.Guid.NewGuid().ToString();
                        try
                        {
                            // The value is a local path here, which the loader reads into bytes.
                            byte[] imageBytes = await this._imageLoader.GetImageBytesAsync(fieldData.Value);
                            // A `continue` inside the try still runs the finally block, so the
                            // media slot is released. The check below is skipped, so an empty or
                            // missing image marks the record as failed here.
                            if (imageBytes == null || imageBytes.Length == 0)
                            {
                                savedSurveyAnswers = false;
                                continue;
                            }

                            // The queue id ties the file to the uploaded record, and the log ids
                            // go with it so the server can link it to the same log entry.
                            filePath =
                            await
                            this._surveyService.SaveMediaAsync(
                                queueId,
                                -1,
                                -1,
                                fieldData.Key,
                                 guid,
                                logSids,
                                imageBytes,
                                this.cancellationToken);

                            // The media counter goes up once the upload call returns, before the
                            // server has confirmed the image.
                            if (this.completedMediaCountPerApp.ContainsKey(tuple.Item1))
                            {
                                this.completedMediaCountPerApp[tuple.Item1]++;
                            }
                            else
                            {
                                this.completedMediaCountPerApp[tuple.Item1] = 1;
                            }

                            AllAppsSyncProgressEventArgs mediaProgressIndicator =
                                new AllAppsSyncProgressEventArgs
                                {
                                    CompletedMediaPerApp = this.completedMediaCountPerApp,
                                    CompletedRecordsPerApp = this.completedRecordCountPerApp,
                                    TotalMediaPerApp = this.mediaCountPerApp,
                                    TotalRecordsPerApp = this.taskCountPerApp,
                                };
                            this.progress.Report(mediaProgressIndicator);
                            this.RaiseSyncProgressEvent(mediaProgressIndicator);
                        }
                        catch (TaskCanceledException)
                        {
                            // Both catches only clear the success flag; the loop moves on to the
                            // next value, so one failed file does not stop the others.
                            savedSurveyAnswers = false;
                        }
                        catch (Exception)
                        {
                            // swallow
                            savedSurveyAnswers = false;
                        }
                        finally
                        {
                            // Released on every path through the try, including the continue for
                            // an empty image.
                            this.mediaSemaphore.Release();
                        }

                        // The server is asked about the guid sent with this upload, so a failed
                        // upload is not matched to an older image; after a failed upload it is not
                        // asked at all. The local path is replaced only when the server confirms
                        // the image and an upload path was returned. Otherwise the record stays
                        // unsynced and its local image stays in place.
                        bool ok = filePath != null && await this._appService.ValidateImage(guid);
                        if (ok && filePath != null)
                        {
                            await
                                this._surveyProvider.UpdateMediaPath(
                                    filePath,
                                    fieldData.Key,
                                    null,
                                    null,
                                    tuple.Item4,
                                    tuple.Item2.Id);
                        }
                        else
                        {
                            savedSurveyAnswers = false;
                        }
                    }
                }
            }

            // save answers for the record
            foreach (var field in tuple.Item2.Fields.Where(f => f.Type == FieldType.Image || f.Type == FieldType.Signature))
            {
                // Each answer is checked for every image or signature field of the survey; an
                // answer with no value for a field just yields no matches.
                foreach (var answer in tuple.Item5.Answers)
                {
                    foreach (var fieldData in
                        answer.FieldData.Where(fd => fd.Key == field.Id))
                    {
                        if (string.IsNullOrWhiteSpace(fieldData.Value) || !SyncManager.IsLocalPath(fieldData.Value))
                        {
                            continue;
                        }

                        // The same media semaphore used for module fields bounds these uploads
                        // too.
                        await this.mediaSemaphore.WaitAsync(this.cancellationToken);
                        string filePath = null;
                        string guid = System.Guid.NewGuid().ToString();
                        try
                        {
                            byte[] imageBytes = await this._imageLoader.GetImageBytesAsync(fieldData.Value);
                            if (imageBytes == null || imageBytes.Length == 0)
                            {
                                savedSurveyAnswers = false;
                                continue;
                            }

                            // An answer that still has Id 0 after the mapping above is identified
                            // to the server by its question id instead.
                            filePath =
                            await
                            this._surveyService.SaveMediaAsync(
                                queueId,
                                answer.Id == 0 ? answer.Question.Id : answer.Id,
                                -1,
                                fieldData.Key,
                                guid,
                                logSids,
                                imageBytes,
                                this.cancellationToken);

                            // Same counting and reporting as for module fields, so media from all
                            // three passes add up to one per-app total.
                            if (this.completedMediaCountPerApp.ContainsKey(tuple.Item1))
                            {
                                this.completedMediaCountPerApp[tuple.Item1]++;
                            }
                            else
                            {
                                this.completedMediaCountPerApp[tuple.Item1] = 1;
                            }

                            AllAppsSyncProgressEventArgs mediaProgressIndicator =
                                new AllAppsSyncProgressEventArgs
                                {
                                    CompletedMediaPerApp = this.completedMediaCountPerApp,
                                    CompletedRecordsPerApp = this.completedRecordCountPerApp,
                                    TotalMediaPerApp = this.mediaCountPerApp,
                                    TotalRecordsPerApp = this.taskCountPerApp,
                                };
                            this.progress.Report(mediaProgressIndicator);
                            this.RaiseSyncProgressEvent(mediaProgressIndicator);
                        }
                        catch (TaskCanceledException)
                        {
                            savedSurveyAnswers = false;
                        }
                        catch (Exception)
                        {
                            // swallow
                            savedSurveyAnswers = false;
                        }
                        finally
                        {
                            this.mediaSemaphore.Release();
                        }

                        // A value left as a local path is not changed, so a later sync finds it
                        // again through IsLocalPath.
                        bool ok = filePath != null && await this._appService.ValidateImage(guid);
                        if (ok && filePath != null)
                        {
                            // Passing the answer with no value set tells UpdateMediaPath the value
                            // lives in the answer's own field data.
                            await
                                this._surveyProvider.UpdateMediaPath(
                                    filePath,
                                    fieldData.Key,
                                    null,
                                    answer,
                                    tuple.Item4,
                                    tuple.Item2.Id);
                        }
                        else
                        {
                            savedSurveyAnswers = false;
                        }
                    }
                }
            }

            // save fields of answers
            if (tuple.Item2.SecondaryFields != null)
            {
                // Secondary fields describe the columns of repeated rows stored on an answer.
                foreach (var field in tuple.Item2.SecondaryFields.Where(f => f.Type == FieldType.Image || f.Type == FieldType.Signature))
                {
                    // Only answers with secondary value sets have repeated rows to scan.
                    foreach (var answer in tuple.Item5.Answers.Where(a => a.SecondaryFieldData != null))
                    {
                        // The row index restarts at zero for each answer and for each field.
                        int count = 0;
                        // count goes up for every value set, even ones with no value for this
                        // field, so it is the set's position in SecondaryFieldData; a photo in the
                        // third set is sent with row 2.
                        foreach (var valueSet in answer.SecondaryFieldData)
                        {
                            foreach (var fieldData in
                                valueSet.ValueDictionary.Where(fd => fd.Key == field.Id))
                            {
                                if (string.IsNullOrWhiteSpace(fieldData.Value) || !SyncManager.IsLocalPath(fieldData.Value))
                                {
                                    continue;
                                }

                                await this.mediaSemaphore.WaitAsync(this.cancellationToken);
                                string filePath = null;
                                string guid = System.Guid.NewGuid().ToString();
                                try
                                {
                                    byte[] imageBytes =
                                    await this._imageLoader.GetImageBytesAsync(fieldData.Value);
                                    if (imageBytes == null || imageBytes.Length == 0)
                                    {
                                        savedSurveyAnswers = false;
                                        continue;
                                    }

                                    // The row index sent here is the only thing that tells rows of
                                    // the same answer and field apart on the server.
                                    filePath =
                                    await
                                    this._surveyService.SaveMediaAsync(
                                        queueId,
                                        answer.Id == 0 ? answer.Question.Id : answer.Id,
                                        count,
                                        fieldData.Key,
                                        guid,
                                        logSids,
                                        imageBytes,
                                        this.cancellationToken);
                                    if (this.completedMediaCountPerApp.ContainsKey(tuple.Item1))
                                    {
                                        this.completedMediaCountPerApp[tuple.Item1]++;
                                    }
                                    else
                                    {
                                        this.completedMediaCountPerApp[tuple.Item1] = 1;
                                    }

                                    AllAppsSyncProgressEventArgs mediaProgressIndicator =
                                        new AllAppsSyncProgressEventArgs
                                        {
                                            CompletedMediaPerApp = this.completedMediaCountPerApp,
                                            CompletedRecordsPerApp = this.completedRecordCountPerApp,
                                            TotalMediaPerApp = this.mediaCountPerApp,
                                            TotalRecordsPerApp = this.taskCountPerApp,
                                        };
                                    this.progress.Report(mediaProgressIndicator);
                                    this.RaiseSyncProgressEvent(mediaProgressIndicator);
                                }
                                catch (TaskCanceledException)
                                {
                                    savedSurveyAnswers = false;
                                }
                                catch (Exception)
                                {
                                    // swallow
                                    savedSurveyAnswers = false;
                                }
                                finally
                                {
                                    this.mediaSemaphore.Release();
                                }

                                bool ok = filePath != null && await this._appService.ValidateImage(guid);
                                if (ok && filePath != null)
                                {
                                    // Passing both the value set and the answer lets
                                    // UpdateMediaPath find the exact row whose value is replaced.
                                    await
                                        this._surveyProvider.UpdateMediaPath(
                                            filePath,
                                            fieldData.Key,
                                            valueSet,
                                            answer,
                                            tuple.Item4,
                                            tuple.Item2.Id);
                                }
                                else
                                {
                                    savedSurveyAnswers = false;
                                }
                            }

                            // Placed after the inner loop so skipped or failed values still move
                            // the index on.
                            count++;
                        }
                    }
                }
            }

            // The final save carries savedSurveyAnswers, which is false when any media item failed
            // to load, upload or be confirmed, or when an upload path was missing.
            await
                this._surveyProvider.UpdateSurveyRecordAsync(
                    tuple.Item4,
                    tuple.Item2.Id,
                    parentPicklistAnswers,
                    parentPicklistTagAnswers,
                    savedSurveyAnswers).ConfigureAwait(false);
            // Logs are resolved only when the record and all of its media were saved; otherwise
            // they stay open for the next sync.
            if (savedSurveyAnswers)
            {
                try
                {
                    // A failure here is ignored, so it cannot undo the record already saved as
                    // complete above.
                    await this._appService.ResolveLog(logSids);
                }
                catch
                {
                    // ignore bad logs on device
                }
            }
        }
    }
}
