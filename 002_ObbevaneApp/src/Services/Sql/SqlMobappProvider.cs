/*
 * Stores mobapp form records in a local SQLite database and reads them back. Each record is a
 * MobappRecords row identified by a server Id, a TempId or both, and its field values are
 * MobappFieldValues rows that point back to it by RecordId or RecordTempId within the same skin.
 * Saving writes the record row and all its values in one transaction under Database.WriteLock.
 * Reads group value rows into dictionaries keyed by FieldId, and the unsynced reads also build
 * Skin definitions from SkinFields. Recovery rows hold whole record lists as JSON per app and
 * skin, and each method that touches the database opens its own connection inside Task.Run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Obbevan.eApp.Entities;
using SQLite;
using Newtonsoft.Json;
using Obbevan.eApp.DTO;
using Obbevan.eApp.Models;
using System.Threading;

namespace Obbevan.eApp.Services.Sql
{
	/// <summary>
	/// Database, which every query here goes through, is not declared in this class and comes from
	/// SqlSkinProvider, built with the SqlDatabase given to the constructor.
	/// </summary>
	public class SqlMobappProvider : SqlSkinProvider, IMobappProvider
	{
		public SqlMobappProvider(SqlDatabase database) : base(database) { }

		/// <summary>
		/// INSERT OR REPLACE makes a row that collides with an existing unique key overwrite the
		/// stored row instead of failing.
		/// </summary>
		private const string InsertMobappFieldValuesCommand = @"INSERT OR REPLACE INTO MobappFieldValues (FieldId, SkinId, RecordId, RecordTempId, [Index], Value)
            VALUES (@FieldId, @SkinId, @RecordId, @RecordTempId, @Index, @Value);";

		private const string InsertMobappRecordCommand = @"INSERT OR REPLACE INTO MobappRecords (Id, TempId, eguid, SkinId, OrderIndex, Synced)
            VALUES (@Id, @TempId, @eguid, @SkinId, @OrderIndex, @Synced);";
		
		private const string InsertMobappRecordsSnapshotCommand = @"INSERT OR REPLACE INTO Recovery (AppId, SkinId, SkinAction, SelectedId, SkinFieldId, IsReportRecord, Data)
            VALUES (@AppId, @SkinId, @SkinAction, @SelectedId, @SkinFieldId, @IsReportRecord, @Data);";
		
		private const string SelectAllUnsyncedMobappsCommand = @"SELECT Id, Name, ModuleId, Type
            FROM Skins s
            WHERE Type = 0
            ORDER BY Id ASC;";
		
		private const string SelectUnsyncedMobappsCommand = @"SELECT Id, Name, ModuleId, Type
            FROM Skins s
            WHERE Type = 0 AND AppId = @AppId
            ORDER BY Id ASC;";
		
		/// <summary>
		/// A value row joins its record either by server id or by temp id, and only within the same
		/// skin. Only records with Synced = 0 are returned. This all-apps query keeps skins of Type
		/// 0 alone, while the per-app one below also takes Type 4.
		/// </summary>
		private const string SelectAllUnsyncedMobappFieldValuesCommand = @"SELECT mr.Id as 'ID', mr.TempId as 'TEMPID', mr.eguid, mfv.SkinId, mfv.RecordId, mfv.RecordTempId, mfv.FieldId, mfv.Value, s.AppId
            FROM MobappFieldValues mfv
            JOIN MobappRecords mr ON (mfv.RecordId = mr.Id OR mfv.RecordTempId = mr.TempId) AND mr.SkinId = mfv.SkinId
            JOIN Skins s ON mfv.SkinId = s.Id
            WHERE mr.Synced = 0 AND s.Type = 0
            ORDER BY mfv.[Index], mfv.SkinId  ASC;";
		
		private const string SelectUnsyncedMobappFieldValuesCommand = @"SELECT mr.Id as 'ID', mr.TempId as 'TEMPID', mr.eguid, mfv.SkinId, mfv.RecordId, mfv.RecordTempId, mfv.FieldId, mfv.Value, s.AppId
            FROM MobappFieldValues mfv
            JOIN MobappRecords mr ON (mfv.RecordId = mr.Id OR mfv.RecordTempId = mr.TempId) AND mr.SkinId = mfv.SkinId
            JOIN Skins s ON mfv.SkinId = s.Id
            WHERE mr.Synced = 0 AND s.Type in (0,4) AND s.AppId = @AppId
            ORDER BY mfv.[Index], mfv.SkinId  ASC;";
		
		private const string SelectAllMobappFieldsCommand = @"SELECT sf.Id, sf.SkinId, sf.Type, sf.Label, sf.Required, sf.Retain, sf.AllowDuplicates, sf.ReadOnly, sf.Increment, sf.IsScannable, sf.Items, sf.MSG
            FROM SkinFields sf
            JOIN Skins s ON sf.SkinId = s.Id
            WHERE s.Type in (0,4)
            ORDER BY s.Id ASC;";
		
		private const string SelectMobappFieldsForAppCommand = @"SELECT sf.Id, sf.SkinId, sf.Type, sf.Label, sf.Required, sf.Retain, sf.AllowDuplicates, sf.ReadOnly, sf.Increment, sf.IsScannable, sf.Items, sf.MSG
            FROM SkinFields sf
            JOIN Skins s ON sf.SkinId = s.Id
            WHERE s.Type in (0,4) AND s.AppId = @AppId
            ORDER BY s.Id ASC;";
		
		/// <summary>
		/// Rows come back in [Index] order, which is the order SaveMobappRecordAsync numbered them
		/// in.
		/// </summary>
		private const string SelectMobappFieldValuesCommand = @"SELECT FieldId, Value
            FROM MobappFieldValues
            WHERE SkinId = @SkinId AND RecordId = @RecordId
            ORDER BY [Index] ASC;";

		private const string SelectSidByFieldValue = @"SELECT RecordId FROM MobappFieldValues WHERE FieldId = @FieldId AND Value = @Value;";
		
		private const string SelectSidByFieldValueContains = @"SELECT RecordId FROM MobappFieldValues WHERE FieldId = @FieldId AND Value LIKE '@Value%';";
		
		private const string SelectUnsavedMobappRecordsCommand = @"SELECT Data FROM Recovery WHERE AppId = @AppId AND SkinId = @SkinId;";
		
		private const string UpdateMediaPathCommand = @"UPDATE MobappFieldValues SET Value = @Value
            WHERE FieldId = @FieldId AND SkinId = @SkinId AND
                (RecordId != 0 AND RecordId = @RecordId OR RecordTempId = @RecordTempId);";
		
		/// <summary>
		/// Same precedence as above: an Id of 0 is never matched, so such a row is found by TempId
		/// and SkinId alone, and Id is then overwritten with the given value.
		/// </summary>
		private const string UpdateMobileRecordCommand = @"UPDATE MobappRecords SET Id = @Id, Synced = @Synced
            WHERE (Id != 0 AND Id = @Id OR TempId = @TempId) AND SkinId = @SkinId;";

		//app mode
		private const string InsertAppMode = @"INSERT OR REPLACE INTO AppMode (AppId, Mode)
                VALUES (@AppId, @Mode);";
		private const string SelectAppMode = "SELECT Mode FROM AppMode WHERE AppId = @AppId";
		private const string SelectAppModes = "SELECT AppId, Mode FROM AppMode ORDER BY AppId";

		/// <summary>
		/// Reads only the record row, without field values: TempId and eguid come from the stored
		/// row, and Id is the requested one. With no matching row, FirstOrDefault yields null, and
		/// reading query.TempId throws a NullReferenceException.
		/// </summary>
		public async Task<MobappRecord> GetMobappRecordOnlyAsync(int skinId, int recordId)
		{
			return await Task.Run(async () =>
			{
				using (SQLiteConnection connection = await Database.Connect())
				{
					var query = connection.Table<Models.MobappRecords>().Where(p => p.SkinId == skinId && p.Id == recordId).FirstOrDefault();
					var record = new MobappRecord()
					{
						Id = recordId,
						TempId = query.TempId,
						eguid = query.eguid
					};

					return record;
				}
			});
		}
		
		/// <summary>
		/// Values is keyed by FieldId. The query has no ordering, so when a FieldId appears twice,
		/// the value enumerated last wins. The token is passed only to Task.Run, so it can stop the
		/// work before it starts but not during the loop.
		/// </summary>
		public async Task<MobappRecord> GetMobappRecordAsync(int skinId, int recordId, CancellationToken cancellationToken)
		{
			return await Task.Run(async () =>
			{
				using (SQLiteConnection connection = await Database.Connect())
				{
					// Only rows whose RecordId equals recordId are read, so values stored under a
					// temp id alone (RecordId NULL) are not included.
					var query = connection.Table<Models.MobappFieldValues>().Where(p => p.SkinId == skinId && p.RecordId == recordId);
					Dictionary<string, string> values = new Dictionary<string, string>();
					foreach (Models.MobappFieldValues value in query)
					{
						string key = value.FieldId;
						
						if (values.ContainsKey(key))
							values[key] = value.Value;
						else
							values.Add(key, value.Value);
					}

					var record = new MobappRecord()
					{
						Id = recordId,
						Values = values
					};

					return record;
				}
			}, cancellationToken);
		}

		/// <summary>
		/// Not implemented by this provider. Because the method is not async, the exception is
		/// thrown at the call itself, before any task is returned.
		/// </summary>
		public Task<IList<MobappRecord>> GetReportMobappRecordAsync(int skinId, int reportId, CancellationToken cancellationToken)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Throws NotSupportedException at the call, like GetReportMobappRecordAsync.
		/// </summary>
		public Task<MobappRecord> GetSingleMobappRecordAsync(int skinId, int recordId, CancellationToken cancellationToken)
		{
			throw new NotSupportedException();
		}


		/// <summary>
		/// Finds a record by an exact field value, then loads all of that record's values in Index
		/// order.
		/// </summary>
		public async Task<MobappRecord> GetMobappByFieldValue(int skinId, string fieldId, string value, CancellationToken cancellationToken)
		{
			return await Task.Run(async () =>
			{
				using (SQLiteConnection connection = await Database.Connect())
				{
					// Only the first matching RecordId in the skin is used. With no match, foundId is 0
					// and the values of records with RecordId 0 are read.
					var query = connection.Table<Models.MobappFieldValues>().Where(p => p.SkinId == skinId && p.FieldId == fieldId && p.Value == value);
					int foundId = 0;
					foreach (var record in query)
					{
						foundId = System.Convert.ToInt32(record.RecordId);
						break;
					}

					Dictionary<string, string> values = new Dictionary<string, string>();

					var result = 
					(from o in connection.Table<Models.MobappFieldValues>()
					where o.SkinId == skinId && o.RecordId == foundId
					orderby o.Index ascending
						select o).AsEnumerable();
				
					// Dictionary.Add throws an ArgumentException if the found record has two rows
					// with the same FieldId, and the exception surfaces at the caller's await.
					foreach (Models.MobappFieldValues i in result)	
						values.Add(i.FieldId, i.Value);

					var foundRecord = new MobappRecord()
					{
						Id = foundId,
						Values = values
					};

					return foundRecord;
				}
			}, cancellationToken);
		}

		
		/// <summary>
		/// Saves the whole list as one JSON string in a Recovery row, so unsaved form data can be
		/// restored later. Action is stored as its integer value and IsReportRecord as 0 or 1.
		/// GetUnsavedMobappRecordsAsync reads the row back by AppId and SkinId.
		/// </summary>
		public async Task BackupMobappRecordsAsync(IList<MobappRecord> records, SkinRecoveryInfo recoveryInfo)
		{
			await Task.Run(async () =>
			{
				using (SQLiteConnection connection = await Database.Connect())
				{
					lock (Database.WriteLock)
					{
						connection.InsertOrReplace(new Models.Recovery()
						                           {
							                           AppId = recoveryInfo.AppId,
							                           SkinId = recoveryInfo.SkinId,
							                           SelectedId = recoveryInfo.SelectedId,
							                           SkinAction = (int)recoveryInfo.Action,
							                           SkinFieldId = recoveryInfo.SkinFieldId,
							                           IsReportRecord = System.Convert.ToByte(recoveryInfo.IsReportRecord),
							                           Data = JsonConvert.SerializeObject(records)
						                           });
					}
				}
			});
		}

		/// <summary>
		/// Returns null when no snapshot exists for the app and skin. Otherwise it returns the list
		/// deserialized from the first matching row's Data.
		/// </summary>
		public async Task<IList<MobappRecord>> GetUnsavedMobappRecordsAsync(int skinId, int appId)
		{
			return await Task.Run(async () =>
			{
				using (SQLiteConnection connection = await Database.Connect())
				{
					Models.Recovery query = connection.Table<Models.Recovery>().FirstOrDefault(p => p.AppId == appId && p.SkinId == skinId);
					return query != null ? JsonConvert.DeserializeObject<IList<MobappRecord>>(query.Data) : null;
				}
			});
		}

		/// <summary>
		/// Runs three passes over the database. First it collects every mobapp field tagged with
		/// its SkinId, then it builds a Skin for each Mobapp-type skin, and then it groups unsynced
		/// value rows into records. Item1 of each result is the skin's AppId. Any exception inside
		/// the outer try, such as a FieldId repeated under one key or a skin missing from the list,
		/// ends the read and returns only the records grouped so far.
		/// </summary>
		public async Task<IList<Tuple<int, Skin, MobappRecord>>> GetUnsyncedMobappsAsync(CancellationToken cancellationToken)
		{
			return await Task.Run(async () =>
			{
				using (SQLiteConnection connection = await Database.Connect())
				{
					var fieldInfos = new List<KeyValuePair<int, FieldInfo>>();
					var skins = new List<Skin>();
					var recordTuples = new Dictionary<string, Tuple<int, Skin, MobappRecord>>();

					try
					{
						// Convert.ToBoolean treats any nonzero value as true, so a stored 2 counts
						// as true here. The per-app overload compares with == 1 and would read it
						// as false.
						foreach (FieldDTO field in connection.Query<FieldDTO>(SelectAllMobappFieldsCommand))
						{
							fieldInfos.Add(new KeyValuePair<int, FieldInfo>(field.SkinId, new FieldInfo
							                                                              {
								                                                              Id = field.Id,
								                                                              Increment = System.Convert.ToBoolean(field.Increment),
								                                                              IsScannable = System.Convert.ToBoolean(field.IsScannable),
								                                                              Required = System.Convert.ToBoolean(field.Required),
								                                                              Retain = System.Convert.ToBoolean(field.Retain),
								                                                              AllowDuplicates = System.Convert.ToBoolean(field.AllowDuplicates),
								                                                              ReadOnly = System.Convert.ToBoolean(field.ReadOnly),
								                                                              Items = field.Items == null ? null : field.Items.Split(new char[] {','}),
								                                                              Label = field.Label,
								                                                              Type = (FieldType)field.Type
							                                                              }));
						}
						
						foreach (var s in (from o in connection.Table<Skins>() where o.Type == (int)SkinType.Mobapp orderby o.Id select o).AsEnumerable())
						{
							var id = s.Id;
							skins.Add(new Skin
							          {
								          Fields = fieldInfos.Where(f => f.Key == id).Select(f => f.Value).ToList(),
								          Id = id,
								          ModuleId = s.ModuleId,
								          Name = s.Name,
								          Type = (SkinType)s.Type,
								          MassCloseButtonText = s.MassCloseButtonText
							          });
						}

						foreach (UnSyncedMobAppFieldValuesDTO query in connection.Query<UnSyncedMobAppFieldValuesDTO>(SelectAllUnsyncedMobappFieldValuesCommand))
						{
							// If reading AppId or ID throws, the value stays 0 and the row is
							// still grouped.
							int appId = 0;

							try
							{
								appId = query.AppId;
							}
							catch (System.Exception ex)
							{}

							int id = 0;
							try
							{
								id = query.ID;
							}
							catch (System.Exception ex)
							{}

							var tempId = query.TEMPID;

							string eguid = query.eguid;
							var skinId = query.SkinId;
							var recordId = query.RecordId;
							var recordTempId = query.RecordTempId;
							// Rows are grouped per record by skin, record id and temp id. For
							// example, SkinId 5, RecordId 12 and temp id "t1" give "5,12,t1", and
							// a null RecordId gives "5,,t1", which is a separate record. The first
							// row for a key creates the record, and later rows add their field
							// values to it.
							var key = string.Format("{0},{1},{2}", skinId, recordId, recordTempId);
							if (recordTuples.ContainsKey(key))
								recordTuples[key].Item3.Values.Add(query.FieldId, query.Value);
							else recordTuples.Add(key, new Tuple<int, Skin, MobappRecord>(appId, skins.Single(mobapp => mobapp.Id == skinId),
							                                                              new MobappRecord()
							                                                              {
								                                                              Id = id, 
																							  TempId = recordTempId,
																							  eguid = eguid,
							                                                                  Values = new Dictionary<string, string>()
								                                                                           {{query.FieldId, query.Value}}
							                                                              }));
						}
					}
					catch (Exception e) {}
					return recordTuples.Values.ToList();
				}
			}, cancellationToken);
		}

		/// <summary>
		/// Works like the all-apps overload but is limited to one app, and it also includes
		/// MassClose skins. It has no outer catch, so a failure such as a FieldId repeated under
		/// one key surfaces at the caller's await. The results carry no AppId.
		/// </summary>
		public async Task<IList<Tuple<Skin, MobappRecord>>> GetUnsyncedMobappsAsync(int appId, CancellationToken cancellationToken)
		{
			return await Task.Run(async () =>
			{
				using (SQLiteConnection connection = await Database.Connect())
				{
					var fieldInfos = new List<KeyValuePair<int, FieldInfo>>();
					var skins = new List<Skin>();
					var recordTuples = new Dictionary<string, Tuple<Skin, MobappRecord>>();
					
					// The single argument binds positionally to @AppId.
					foreach (FieldDTO field in connection.Query<FieldDTO>(SelectMobappFieldsForAppCommand, new object[] {appId}))
					{
						fieldInfos.Add(new KeyValuePair<int, FieldInfo>(field.SkinId, new FieldInfo
						                                                              {
							                                                              Id = field.Id,
							                                                              Increment = field.Increment == 1,
							                                                              IsScannable = field.IsScannable == 1,
							                                                              Items = field.Items == null ? null : field.Items.Split(new char[] {','}),
							                                                              Label = field.Label,
							                                                              Required = field.Required == 1,
							                                                              Retain = field.Retain == 1,
							                                                              AllowDuplicates = field.AllowDuplicates == 1,
							                                                              ReadOnly = field.ReadOnly == 1,
							                                                              Type = (FieldType)field.Type
						                                                              }));
					}
					
					// This skin filter must cover every skin type the value query returns, because
					// skins.Single throws when a row's SkinId has no built Skin.
					foreach (var s in (from o in connection.Table<Skins>() where (o.Type == (int)SkinType.Mobapp || o.Type == (int)SkinType.MassClose) && o.AppId == appId orderby o.Id select o).AsEnumerable())
					{
						var id = s.Id;
						skins.Add(new Skin
						          {
							          Fields = fieldInfos.Where(f => f.Key == id).Select(f => f.Value).ToList(),
							          Id = id,
							          ModuleId = s.ModuleId,
							          Name = s.Name,
							          Type = (SkinType)s.Type,
							          MassCloseButtonText = s.MassCloseButtonText
						          });
					}

					foreach (UnSyncedMobAppFieldValuesDTO query in connection.Query<UnSyncedMobAppFieldValuesDTO>(SelectUnsyncedMobappFieldValuesCommand, new object[] {appId}))
					{
						int id = 0;

						try
						{
							id = query.ID;
						}
						catch (System.Exception ex)
						{}
						var tempId = query.TEMPID;
						string eguid = query.eguid;
						var skinId = query.SkinId;
						var recordId = query.RecordId;
						var recordTempId = query.RecordTempId;
						var key = string.Format("{0},{1},{2}", skinId, recordId, recordTempId);
						if (recordTuples.ContainsKey(key))
							recordTuples[key].Item2.Values.Add(query.FieldId, query.Value);
						else recordTuples.Add(key, new Tuple<Skin, MobappRecord>(skins.Single(mobapp => mobapp.Id == skinId),
						                                                         new MobappRecord()
						                                                         {
							                                                         Id = id, 
																				     TempId = recordTempId,
																				     eguid = eguid,
							                                                         Values = new Dictionary<string, string>()
								                                                                  {{query.FieldId, query.Value}}
						                                                         }));
					}
					
					return recordTuples.Values.ToList();
				}
			}, cancellationToken);
		}
		
		/// <summary>
		/// Deletes only value rows of the skin saved under the record's temp id alone, with
		/// RecordId NULL. A null TempId is turned into an empty string, so it matches rows whose
		/// temp id is the empty string, not rows where it is NULL.
		/// </summary>
		private Task DeleteSyncedMobappRecordFieldValuesAsync(MobappRecord record, int skinId)
		{
			return Task.Run(async () =>
			{
				using (SQLiteConnection connection = await Database.Connect())
				{
					//delete fieldvalues
					try
					{
						connection.Query<Models.MobappFieldValues>("DELETE FROM MobappFieldValues WHERE [SkinId] = ? AND RecordTempId = ? AND RecordId is NULL", skinId, record.TempId ?? string.Empty);
					}
					catch (System.Exception ex)
					{}
					
				}
			});
		}

		/// <summary>
		/// Throws NotSupportedException at the call. The overload below is the one this provider
		/// implements.
		/// </summary>
		public Task<Tuple<int, int, string>> SaveMobappRecordAsync(MobappRecord record, Skin mobapp, string logInfo, CancellationToken cancellationToken)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Saves a record and all its field values. It writes onto record itself, filling in a new
		/// eguid when it is empty and the stored TempId when it is null, so the caller sees both
		/// afterwards. An Id of 0 is stored as NULL. The record row and value rows are written in
		/// one transaction that is rolled back, with the exception rethrown, if any insert fails.
		/// </summary>
		public async Task SaveMobappRecordAsync(MobappRecord record, int setIndex, int skinId, bool synced,  int recCount = 0)
		{
			 await Task.Run(async () =>
			{
				using (SQLiteConnection connection = await Database.Connect())
				{
					// The lookup runs on its own connection. If no record matches,
					// GetMobappRecordOnlyAsync throws, and originalRecord stays null.
					MobappRecord originalRecord = null;
					try
					{
						originalRecord = await GetMobappRecordOnlyAsync(skinId, record.Id);
					}
					catch {}

					//if the record is synced, try to delete the field values only
					if (synced)
					{
						try
						{
							// When originalRecord is null this throws and is swallowed, so nothing
							// is deleted. The delete only matches rows whose RecordId is NULL,
							// meaning values saved under a temp id alone.
							await DeleteSyncedMobappRecordFieldValuesAsync(originalRecord, skinId);
						}
						catch { }
					}
					
					lock (Database.WriteLock)
					{
						//if the eguid or tempid is set dont generate new eguid or tempid.
						if (record.eguid == null || record.eguid == "")
						{
							record.eguid = Guid.NewGuid().ToString();
						}

						// Reusing the stored temp id keeps the new rows matching the existing
						// record row and its values instead of creating a second record.
						if (record.TempId == null && originalRecord != null)
						{
							record.TempId = originalRecord.TempId;
						}

						//insert or update the current record
						connection.BeginTransaction();
						try
						{

							connection.InsertOrReplace(new Models.MobappRecords()
							                           {
								                           Id = record.Id == 0 ? (int?)null : record.Id,
								                           TempId = record.TempId,
								                           eguid = record.eguid,
								                           OrderIndex = setIndex,
								                           SkinId = skinId,
								                           Synced = synced ? 1 : 0
							                           });
	
							//insert or update the field values for the record.
							var index = 0;
							if (record.Values != null)
								foreach (var fieldValue in record.Values.ToList())
									connection.InsertOrReplace(new Models.MobappFieldValues()
									                           {
										                           FieldId = fieldValue.Key, SkinId = skinId, RecordId = record.Id == 0 ? (int?)null : record.Id, RecordTempId = record.TempId, Index = index++, Value = fieldValue.Value + ((fieldValue.Key == "_timer") ? string.Format("|{0}", recCount) : "")
									                           });

							connection.Commit();
						}
						catch (System.Exception)
						{
							connection.Rollback();
							throw;
						}
					}
				}
				// The returned 0 only makes the lambda produce a value, and the awaiting code
				// discards it.
				return 0;
			});
		}

		public Task UpdateMediaPath(string path, string fieldId, MobappRecord record, int skinId)
		{
			return Task.Run(async () =>
			{
				using (SQLiteConnection connection = await Database.Connect())
				{
					lock (Database.WriteLock)
					{
						// The value is found by the record's server id or by its temp id, so a new
						// record, whose values were stored before it had a server id, is found too.
						try
						{
							// sqlite-net binds these arguments by position to the named parameters
							// in order of appearance: path to @Value, then @FieldId, @SkinId,
							// @RecordId and @RecordTempId. Reordering either the SQL or the
							// arguments breaks the match.
							connection.Execute(UpdateMediaPathCommand, path, fieldId, skinId, record.Id, record.TempId);
						}
						catch(System.Exception ex)
						{
						}
					}
				}
			});
		}

		/// <summary>
		/// Finds the skin's record rows by non-zero server id or non-null temp id. Then, for each
		/// row found, it sets Synced on every row in the skin that shares that row's eguid. For
		/// example, two rows saved with eguid "g" are both marked, even if only one of them matched
		/// by id.
		/// </summary>
		public Task UpdateMobappRecordAsync(MobappRecord record, int skinId, bool synced)
		{
			return Task.Run(async () =>
			{
				using (SQLiteConnection connection = await Database.Connect())
				{
					lock (Database.WriteLock)
					{
						var rec = connection.Table<Models.MobappRecords>().Where(p => ((p.Id != 0 && p.Id == record.Id) || (p.TempId != null && p.TempId == record.TempId)) && p.SkinId == skinId);
						foreach (var rc in rec)
						{
							try
							{
								//update all records with the same eguid.
								connection.Query<Models.MobappRecords>("UPDATE MobappRecords SET Synced = ? WHERE eguid = ? AND SkinId = ?", System.Convert.ToByte(synced), rc.eguid ?? string.Empty, rc.SkinId);
							}
							catch(System.Exception ex)
							{
							}
						}
					}
				}
			});
		}


		/// <summary>
		/// Blocks the calling thread with Wait until the query finishes, then returns the already
		/// completed task. The mode is null when the app has no AppMode row. If the token is
		/// cancelled before the task starts, Wait throws an AggregateException.
		/// </summary>
		public Task<string> GetAppMode(int appId, CancellationToken cancellationToken)
		{

			var resultTask = Task.Run(async () =>
			{
				using (SQLiteConnection connection = await Database.Connect())
				{
					var mode = (from el in connection.Table<Models.AppMode>() where el.AppId == appId select el.Mode).FirstOrDefault();
					return mode;
				}
			}, cancellationToken);

			resultTask.Wait();

			return resultTask;   
		}


		/// <summary>
		/// Not implemented by this provider, and it throws at the call.
		/// </summary>
		public List<MobappRecord> GetReportMobappRecord(string xml)
		{
			throw new NotSupportedException();
		}
	}
}
