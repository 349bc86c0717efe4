/*
 * Uploads one form record and its image and signature media to the server, then writes the outcome
 * back to local storage. ExecuteSyncUp first saves the record while holding recordSemaphore,
 * filling a ping placeholder in the log text when one is present, and takes the queue id, server
 * id and log sids from the response. Only when that save produced a queue id does it upload each
 * locally stored media value while holding mediaSemaphore, confirm it on the server and rewrite
 * the local path. Per-app completed counters are bumped after each upload and reported through
 * both the progress reporter and the sync progress event.
 */
namespace Obbevan.eApp.Sync
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using Obbevan.eApp.Entities;

    public partial class SyncManager
    {
        #region private methods

            /// <summary>
            /// Item1 is the form definition whose Fields and Id are read; Item2 is the record whose
            /// Values are uploaded and whose Id is replaced by the server id. Exceptions from the
            /// record save and the media uploads are caught in this method, but a cancellation
            /// while waiting on either semaphore propagates to the caller.
            /// </summary>
            internal async Task ExecuteSyncUp(Tuple<Skin, MobappRecord> tuple)
            {
                await this.recordSemaphore.WaitAsync(this.cancellationToken);

                // queueId stays -1 unless the save returns, and -1 is what skips the whole media
                // phase below.
                var queueId = -1;
                var logSids = "0,0";
                // Works on a local copy, so the filled-in ping value goes only with this record
                // and the shared field keeps its empty placeholder.
                var logInfo = this.logInfo;
                try
                {
                    if (logInfo.Contains("<Ping></Ping>"))
                    {
                        try
                        {
                            // If the ping call throws, the placeholder is left empty and the save
                            // still goes ahead.
                            int ping = await this._appService.GetPing(cancellationToken: default(CancellationToken));
                            logInfo = logInfo.Replace("<Ping></Ping>", "<Ping>" + ping + "</Ping>");
                        }
                        catch
                        {

                        }
                    }

                    try
                    {
                        var response =
                            await
                            this._mobappService.SaveMobappRecordAsync(
                                tuple.Item2,
                                tuple.Item1,
                                logInfo,
                                cancellationToken: this.cancellationToken);
                        queueId = response.Item1;
                        tuple.Item2.Id = response.Item2;
                        logSids = response.Item3;
                        // Counted only after the save returns, so records whose save failed or was
                        // cancelled are not included in the completed total.
                        this.completedRecordCountPerApp[this.appId]++;

                        var progArgs = new AllAppsSyncProgressEventArgs()
                            {
                                CompletedMediaPerApp = this.completedMediaCountPerApp,
                                CompletedRecordsPerApp = this.completedRecordCountPerApp,
                                TotalMediaPerApp = this.mediaCountPerApp,
                                TotalRecordsPerApp = this.taskCountPerApp
                            };
                        this.progress.Report(progArgs);
                        this.RaiseSyncProgressEvent(progArgs);
                        
                    }
                    catch (TaskCanceledException)
                    {

                    }
                    catch (Exception ex)
                    {
                    }
                }
                finally
                {
                    // Released before the media phase, so image uploads do not hold a record slot.
                    this.recordSemaphore.Release();
                }

                if (queueId != -1)
                {
                    // The record is stored with its server id first, passing false as the last
                    // argument; the call after the media loop stores it again with the real
                    // outcome.
                    await
                        this._mobappProvider.UpdateMobappRecordAsync(tuple.Item2, tuple.Item1.Id, false)
                            .ConfigureAwait(true);
                
                    var photoSuccessful = true;

                    var photoFields = tuple.Item1.Fields.Where(f => f.Type == FieldType.Image || f.Type == FieldType.Signature);

                    // A field can match several values with the same key, and each matching value
                    // is handled separately.
                    foreach (var imageData in photoFields.SelectMany(f => tuple.Item2.Values.Where(v => v.Key == f.Id)))
                    {
                        // Blank or non-local values are skipped without touching photoSuccessful,
                        // so a record with no local media counts as successful.
                        if (string.IsNullOrWhiteSpace(imageData.Value) || !IsLocalPath(imageData.Value))
                        {
                            continue;
                        }

                        await this.mediaSemaphore.WaitAsync(this.cancellationToken);
                        string fileName = null;
                        // A fresh id for each image ties the upload to the later ValidateImage
                        // check.
                        var idString = Guid.NewGuid().ToString();
                        try
                        {
                            var imageBytes = await this._imageLoader.GetImageBytesAsync(imageData.Value);
                            if (imageBytes == null || imageBytes.Length == 0)
                            {
                                // Inside try, continue still runs finally, so the semaphore is
                                // released. An empty image was not uploaded, so it marks the
                                // record as failed.
                                photoSuccessful = false;
                                continue;
                            }

                            // Going offline is turned into a cancellation, which the catch below
                            // records as a failed image.
                            if (!this._appProvider.GetAppOnline())
                            {
                                throw new TaskCanceledException("Sevice Not Available");                                
                            }

                            fileName =
                            await
                            this._mobappService.SaveMediaAsync(
                                queueId,
                                -1,
                                -1,
                                imageData.Key,
                                idString,
                                logSids,
                                imageBytes,
                                this.cancellationToken);
                            // Counted only after SaveMediaAsync returns, before the server check
                            // below, so an image that later fails validation is still included in
                            // this count.
                            this.completedMediaCountPerApp[this.appId]++;

                            var progArgs = new AllAppsSyncProgressEventArgs()
                                {
                                    CompletedMediaPerApp = this.completedMediaCountPerApp,
                                    CompletedRecordsPerApp = this.completedRecordCountPerApp,
                                    TotalMediaPerApp = this.mediaCountPerApp,
                                    TotalRecordsPerApp = this.taskCountPerApp
                                };
                            this.progress.Report(progArgs);
                            this.RaiseSyncProgressEvent(progArgs);
                        }
                        catch(TaskCanceledException)
                        {
                            photoSuccessful = false;
                        }
                        catch (Exception ex)
                        {
                            photoSuccessful = false;
                        }
                        finally
                        {
                            this.mediaSemaphore.Release();
                        }

                        // When the upload threw, fileName stays null, the server is not asked and
                        // the else branch sets failure. The local media path is only rewritten
                        // when the server confirms the id and a file name was returned.
                        var imageExistsOnTheServer = fileName != null &&
                            await this._appService.ValidateImage(idString, default(CancellationToken));
                        if (imageExistsOnTheServer && fileName != null)
                        {
                            await
                                this._mobappProvider.UpdateMediaPath(
                                    fileName,
                                    imageData.Key,
                                    tuple.Item2,
                                    tuple.Item1.Id);
                        }
                        else
                        {
                            photoSuccessful = false;
                        } 
                    }

                    // Example: two local images, where one uploads and validates and the other
                    // returns no bytes; photoSuccessful ends false, so the record is stored with
                    // false and the log is not resolved.
                    await this._mobappProvider.UpdateMobappRecordAsync(tuple.Item2, tuple.Item1.Id, photoSuccessful)
                        .ConfigureAwait(false);

                    if (photoSuccessful)
                    {
                        try
                        {
                            // Resolving the log sids runs only when every image succeeded, and a
                            // failure here does not change the stored record state.
                            await this._appService.ResolveLog(logSids, cancellationToken: default(CancellationToken));            
                        }
                        catch 
                        {
                            
                        }
                    }
                }
            }

        #endregion



        #region save and load

        /// <summary>
        /// Not called from ExecuteSyncUp; it only awaits the database provider's Flush.
        /// </summary>
        private async Task FlushDatabaseAsync()
        {
            await _databaseProvider.Flush();
        }

        #endregion

    }
}
