/*
 * Sends locally stored survey records and mobapp records to the server, then uploads their image
 * and signature files and updates local storage. Each method holds recordSemaphore only around the
 * record save, filling an empty Ping element in the shared logInfo first. After the save it bumps
 * the per-app completed count and reports progress. If the server returned a queue id, the record
 * is stored locally with a false flag, each local media file is uploaded under mediaSemaphore, and
 * the record is stored again with the media result. The log is resolved only when every media file
 * was saved.
 */
using Obbevan.eApp.Entities;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Resources;


namespace Obbevan.eApp.Sync
{
	public partial class SyncManager
	{
		/// <summary>
		/// Item1 is the survey whose module fields decide which values are media, Item3 receives
		/// the server id, and Item4 holds the field values that are uploaded.
		/// </summary>
		async Task ProcessRecord(Tuple<Survey, SurveyParent, SurveyRecordPrimitives, SurveyRecord> tuple)
		{
			for (int retry = 0; ;retry++)
			{
				// Only the record save runs under this semaphore. It is released in the finally
				// block below before any media work, so media uploads for one record do not hold
				// up record saves for others.
				await recordSemaphore.WaitAsync(cancellationToken);

				int queueId = -1;
				string logSids = "0,0";
				string loginfo = this.logInfo;

				// An empty Ping element is filled with a fresh ping: a ping of 42 turns
				// "<Ping></Ping>" into "<Ping>42</Ping>". If GetPing throws, the element stays
				// empty and the save goes on.
				if (loginfo.Contains("<Ping></Ping>"))
				{
					try
					{
						int ping = await _appService.GetPing();
						loginfo = loginfo.Replace("<Ping></Ping>", "<Ping>" + ping.ToString() + "</Ping>");
					}catch
					{
					}
				}


				try
				{
					// Item1 is the queue id, Item2 the server record id and Item3 the log sids
					// string that later media uploads and ResolveLog must carry.
					Tuple<int, int, string, string> result = await _surveyService.SaveSurveyAnswerAsync(tuple.Item2.Name, tuple.Item3, tuple.Item1, tuple.Item4, loginfo, cancellationToken);
					queueId = result.Item1;
					// Storing the server id on the record before the local update below lets that
					// update persist the new id.
					tuple.Item3.Id = result.Item2;
					logSids = result.Item3;

					// The first completed record for a survey id sets the count to 1, and each
					// later one adds 1, so three records of survey 7 leave the count at 3.
					if (completedRecordCountPerApp.ContainsKey(tuple.Item1.Id))
					{
						completedRecordCountPerApp[tuple.Item1.Id]++;
					}
					else
					{
						completedRecordCountPerApp[tuple.Item1.Id] = 1;
					}

					AllAppsSyncProgressEventArgs args = new AllAppsSyncProgressEventArgs()
					{
						CompletedMediaPerApp = completedMediaCountPerApp,
						CompletedRecordsPerApp = completedRecordCountPerApp,
						TotalMediaPerApp = mediaCountPerApp,
						TotalRecordsPerApp = taskCountPerApp
					};
					this.progress.Report(args);

					RaiseSyncProgressEvent(args);
				}
				catch (Exception ex)
				{
					throw ex;
				}
				finally
				{
					recordSemaphore.Release();
				}

				// A queue id of -1 means the server returned no log. The record is then left as it
				// is locally, and no media are sent.
				if (queueId == -1)
				{
					break;
				}

				// The record is written with false first; it is written again after the media loop
				// with the actual media result.
				await _surveyProvider.UpdateSurveyRecordAsync(tuple.Item3, tuple.Item1.Id, null, null, false).ConfigureAwait(true);

				bool imagesSaved = true;

				// Pairs each image or signature module field with the record's module field values
				// whose key is that field's id.
				foreach (var fieldValue in tuple.Item1.ModuleFields.Where(f => f.Type == FieldType.Image || f.Type == FieldType.Signature).SelectMany(f => tuple.Item4.ModuleFieldValues.Where(v => v.Key == f.Id)))
				{
					// Empty values and values that fail IsLocalPath are skipped, so no upload is
					// attempted for them and they do not affect imagesSaved.
					if ((!string.IsNullOrWhiteSpace(fieldValue.Value)) && IsLocalPath(fieldValue.Value))
					{
						await mediaSemaphore.WaitAsync(cancellationToken);

						string url = null;

						// A fresh GUID names each upload; the same name is passed to ValidateImage
						// below to check that the server holds that file.
						string name = Guid.NewGuid().ToString();

						try
						{
							var bytes = await _imageLoader.GetImageBytesAsync(fieldValue.Value);

							if (bytes != null && bytes.Length > 0)
							{
								url = await _surveyService.SaveMediaAsync(queueId, -1, -1, fieldValue.Key, name, logSids, bytes, cancellationToken);

								if (completedMediaCountPerApp.ContainsKey(tuple.Item1.Id))
								{
									completedMediaCountPerApp[tuple.Item1.Id]++;
								}
								else
								{
									completedMediaCountPerApp[tuple.Item1.Id] = 1;
								}
								AllAppsSyncProgressEventArgs args = new AllAppsSyncProgressEventArgs()
								{
									CompletedMediaPerApp = completedMediaCountPerApp,
									CompletedRecordsPerApp = completedRecordCountPerApp,
									TotalMediaPerApp = mediaCountPerApp,
									TotalRecordsPerApp = taskCountPerApp
								};
								this.progress.Report(args);

								RaiseSyncProgressEvent(args);
							}
						}
						catch (TaskCanceledException)
						{
							// A cancelled upload is not rethrown. The loop moves on to the other
							// fields, and the record ends up stored with false and its log left
							// unresolved.
							imagesSaved = false;
						}
						catch (Exception e)
						{
							// Any other failure is rethrown after the finally block releases the
							// media semaphore, so the record's final local update and ResolveLog
							// are not reached.
							imagesSaved = false;
							throw e;
						}
						finally
						{
							mediaSemaphore.Release();
						}

						// ValidateImage is awaited first even when the upload produced no url.
						// Either a failed validation or a null url marks the record as not fully
						// saved.
						if (await _appService.ValidateImage(name) && url != null)
						{
							await _surveyProvider.UpdateMediaPath(url, fieldValue.Key, null, null, tuple.Item3, tuple.Item1.Id);
						}
						else
						{
							imagesSaved = false;
						}
					}

				}

				// The final flag is true only if every local media value was uploaded, validated
				// and had its path updated, or if there were none to upload.
				await _surveyProvider.UpdateSurveyRecordAsync(tuple.Item3, tuple.Item1.Id, null, null, imagesSaved).ConfigureAwait(false);;

				if (imagesSaved)
				{
					await _appService.ResolveLog(logSids).ConfigureAwait(true);
				}
				break;
			}
		}
		/// <summary>
		/// Item1 supplies the media fields and the progress key, and Item2 is the record that is
		/// saved and updated. The steps match ProcessRecord.
		/// </summary>
		async Task ProcessMobappRecord(Tuple<Skin, MobappRecord> tuple)
		{
			await recordSemaphore.WaitAsync(cancellationToken);

			int queueId = -1;
			string logSids = "0,0";
			string loginfo = this.logInfo;

			if (
				loginfo.Contains("<Ping></Ping>"))
			{
				try
				{
					int ping = await _appService.GetPing();
					loginfo = loginfo.Replace("<Ping></Ping>", "<Ping>" + ping.ToString() + "</Ping>");
				}
				catch
				{
				}
			}


			try
			{
				Tuple<int, int, string> result = await _mobappService.SaveMobappRecordAsync(tuple.Item2, tuple.Item1, loginfo, cancellationToken);
				queueId = result.Item1;
				tuple.Item2.Id = result.Item2;
				logSids = result.Item3;

				if (completedRecordCountPerApp.ContainsKey(tuple.Item1.Id))
				{
					completedRecordCountPerApp[tuple.Item1.Id]++;
				}
				else
				{
					completedRecordCountPerApp[tuple.Item1.Id] = 1;
				}

				AllAppsSyncProgressEventArgs args = new AllAppsSyncProgressEventArgs()
				{
					CompletedMediaPerApp = completedMediaCountPerApp,
					CompletedRecordsPerApp = completedRecordCountPerApp,
					TotalMediaPerApp = mediaCountPerApp,
					TotalRecordsPerApp = taskCountPerApp
				};
				this.progress.Report(args);

				RaiseSyncProgressEvent(args);
			}
			catch (Exception ex)
			{
				throw ex;
			}
			finally
			{
				recordSemaphore.Release();
			}

			// Media upload and local updates run only when the server returned a queue id.
			if (queueId != -1)
			{

				// The record is stored with false before media upload, then rewritten with
				// imagesSaved after the loop.
				await _mobappProvider.UpdateMobappRecordAsync(tuple.Item2, tuple.Item1.Id, false).ConfigureAwait(true);

				bool imagesSaved = true;

				foreach (var fieldValue in tuple.Item1.Fields.Where(f => f.Type == FieldType.Image || f.Type == FieldType.Signature).SelectMany(f => tuple.Item2.Values.Where(v => v.Key == f.Id)))
				{
					if ((!string.IsNullOrWhiteSpace(fieldValue.Value)) && IsLocalPath(fieldValue.Value))
					{
						await mediaSemaphore.WaitAsync(cancellationToken);

						string url = null;

						string name = Guid.NewGuid().ToString();

						try
						{
							var bytes = await _imageLoader.GetImageBytesAsync(fieldValue.Value);

							if (bytes != null && bytes.Length > 0)
							{
								url = await _mobappService.SaveMediaAsync(queueId, -1, -1, fieldValue.Key, name, logSids, bytes, cancellationToken);

								if (completedMediaCountPerApp.ContainsKey(tuple.Item1.Id))
								{
									completedMediaCountPerApp[tuple.Item1.Id]++;
								}
								else
								{
									completedMediaCountPerApp[tuple.Item1.Id] = 1;
								}
								AllAppsSyncProgressEventArgs args = new AllAppsSyncProgressEventArgs()
								{
									CompletedMediaPerApp = completedMediaCountPerApp,
									CompletedRecordsPerApp = completedRecordCountPerApp,
									TotalMediaPerApp = mediaCountPerApp,
									TotalRecordsPerApp = taskCountPerApp
								};
								this.progress.Report(args);

								RaiseSyncProgressEvent(args);
							}
						}
						catch (TaskCanceledException)
						{
							imagesSaved = false;
						}
						catch (Exception e)
						{
							imagesSaved = false;
							throw e;
						}
						finally
						{
							mediaSemaphore.Release();
						}

						// A null url from an empty image or a cancelled upload fails this check,
						// as does a name the server does not validate.
						if (await _appService.ValidateImage(name) && url != null)
						{
							await _mobappProvider.UpdateMediaPath(url, fieldValue.Key, tuple.Item2, tuple.Item1.Id);
						}
						else
						{
							imagesSaved = false;
						}
					}

				}

				await _mobappProvider.UpdateMobappRecordAsync(tuple.Item2, tuple.Item1.Id, imagesSaved).ConfigureAwait(false); ;

				if (imagesSaved)
				{
					// The log is resolved only when every media value succeeded; otherwise it
					// stays open.
					await _appService.ResolveLog(logSids);
				}
			}
		}
		/// <summary>
		/// Item1 is used only as the key for the progress dictionaries, while Item2's id keys every
		/// provider update. The two can differ.
		/// </summary>
		async Task ProcessMobappRecord(Tuple<int, Skin, MobappRecord> tuple)
		{
			await recordSemaphore.WaitAsync(cancellationToken);

			int queueId = -1;
			string logSids = "0,0";
			string loginfo = this.logInfo;

			if (loginfo.Contains("<Ping></Ping>"))
			{
				try
				{
					int ping = await _appService.GetPing();
					loginfo = loginfo.Replace("<Ping></Ping>", "<Ping>" + ping.ToString() + "</Ping>");
				}
				catch
				{
				}
			}


			try
			{
				Tuple<int, int, string> result = await _mobappService.SaveMobappRecordAsync(tuple.Item3, tuple.Item2, loginfo, cancellationToken);
				queueId = result.Item1;
				tuple.Item3.Id = result.Item2;
				logSids = result.Item3;

				// Counts are keyed by the explicit int in Item1, not by the skin id.
				if (completedRecordCountPerApp.ContainsKey(tuple.Item1))
				{
					completedRecordCountPerApp[tuple.Item1]++;
				}
				else
				{
					completedRecordCountPerApp[tuple.Item1] = 1;
				}

				AllAppsSyncProgressEventArgs args = new AllAppsSyncProgressEventArgs()
				{
					CompletedMediaPerApp = completedMediaCountPerApp,
					CompletedRecordsPerApp = completedRecordCountPerApp,
					TotalMediaPerApp = mediaCountPerApp,
					TotalRecordsPerApp = taskCountPerApp
				};
				this.progress.Report(args);

				RaiseSyncProgressEvent(args);
			}
			catch (Exception)
			{
				throw;
			}
			finally
			{
				recordSemaphore.Release();
			}

			// Without a queue id, the record is not updated locally and no media are sent.
			if (queueId == -1)
			{
				return;
			}

			await _mobappProvider.UpdateMobappRecordAsync(tuple.Item3, tuple.Item2.Id, false).ConfigureAwait(true);

			bool imagesSaved = true;

			foreach (var fieldValue in tuple.Item2.Fields.Where(f => f.Type == FieldType.Image || f.Type == FieldType.Signature).SelectMany(f => tuple.Item3.Values.Where(v => v.Key == f.Id)))
			{
				// Values that are blank or fail IsLocalPath are skipped before the semaphore is
				// taken, so nothing needs releasing for them.
				if (string.IsNullOrWhiteSpace(fieldValue.Value) || !IsLocalPath(fieldValue.Value))
				{
					continue;
				}

				await mediaSemaphore.WaitAsync(cancellationToken);

				string url = null;

				string name = Guid.NewGuid().ToString();

				try
				{
					var bytes = await _imageLoader.GetImageBytesAsync(fieldValue.Value);

					if (bytes == null || bytes.Length == 0)
					{
						// The finally block still releases the semaphore. An empty image skips
						// validation, so it marks the record unsynced here, as the other overloads do.
						imagesSaved = false;
						continue;
					}

					url = await _mobappService.SaveMediaAsync(queueId, -1, -1, fieldValue.Key, name, logSids, bytes, cancellationToken);

					if (completedMediaCountPerApp.ContainsKey(tuple.Item1))
					{
						completedMediaCountPerApp[tuple.Item1]++;
					}
					else
					{
						completedMediaCountPerApp[tuple.Item1] = 1;
					}
					AllAppsSyncProgressEventArgs args = new AllAppsSyncProgressEventArgs()
					{
						CompletedMediaPerApp = completedMediaCountPerApp,
						CompletedRecordsPerApp = completedRecordCountPerApp,
						TotalMediaPerApp = mediaCountPerApp,
						TotalRecordsPerApp = taskCountPerApp
					};
					this.progress.Report(args);

					RaiseSyncProgressEvent(args);
				}
				catch (TaskCanceledException)
				{
					imagesSaved = false;
				}
				catch (Exception e)
				{
					imagesSaved = false;
					throw e;
				}
				finally
				{
					mediaSemaphore.Release();
				}

				if (await _appService.ValidateImage(name) && url != null)
				{
					await _mobappProvider.UpdateMediaPath(url, fieldValue.Key, tuple.Item3, tuple.Item2.Id);
				}
				else
				{
					imagesSaved = false;
				}
			}

			// The record is written again with true only when no media value failed validation,
			// upload or path update.
			await _mobappProvider.UpdateMobappRecordAsync(tuple.Item3, tuple.Item2.Id, imagesSaved).ConfigureAwait(false);

			if (imagesSaved)
			{
				await _appService.ResolveLog(logSids);
			}
		}


	}
}
