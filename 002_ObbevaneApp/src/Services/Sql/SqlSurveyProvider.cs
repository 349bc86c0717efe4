/*
 * Stores survey data in the local SQLite database and reads it back for syncing. Writes go through
 * Transaction: UpdateMediaPath and UpdateSurveyRecordAsync each wrap one command in an Update, and
 * Transaction runs it under Database.WriteLock inside one database transaction, so its SQL is
 * committed or rolled back as a whole. GetUnsyncedSurveyAnswersAsync reads unsynced values,
 * secondary value sets, field definitions and answer rows, files each under comma-joined keys
 * built from skin, record and answer ids, and joins them into one tuple per unsynced record. Value
 * keys and answer keys must be built from the same parts in the same order, or values no longer
 * reach their answers. GetAllSurveyRecords dumps eight tables as JSON strings, and five public
 * members only throw NotSupportedException.
 */
using Newtonsoft.Json;
using Obbevan.eApp.DTO;
using Obbevan.eApp.Entities;
using Obbevan.eApp.Models;
using Obbevan.eApp.Services.Sql.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Obbevan.eApp.Services.Sql
{
    public partial class SqlSurveyProvider : SqlSkinProvider, ISurveyProvider
    {
        /// <summary>
        /// Folder, under App.StorageDirectory, that synced media files are moved to.
        /// </summary>
        private const string MediaDirectory = "Media";

        // Media path updates. Their parameter groups are bound one after another, so ?N counts
        // across the groups; the "|" entries are not used. With no groups nothing matches.
        private const string UpdateSurveyModuleFieldValueCommand = "UPDATE SurveyModuleFieldValues SET Value = ?1 WHERE FieldId = ?2 AND SkinId = ?3;";
        /// <summary>
        /// Bound from UpdateMediaPath's two groups: ?1 is the file name, ?2 and ?4 the record key
        /// (server id as text, or the temp id), ?6 the skin, ?7 the field and ?9 the answer id. The
        /// record id is cast to text because the key is bound as a string, and IFNULL lets a null
        /// AnswerId match an answer id of 0.
        /// </summary>
        private const string UpdateSurveyFieldValueCommand = @"UPDATE SurveyFieldValues SET Value = ?1
            WHERE (CAST(RecordId AS TEXT) = ?2 OR RecordTempId = ?4) AND SkinId = ?6 AND FieldId = ?7 AND IFNULL(AnswerId, 0) = ?9;";
        /// <summary>
        /// From the secondary groups: ?1 is the file name, ?2 and ?4 the item key (server id as
        /// text, or the temp id when the id is 0), ?6 the answer id and ?10 the field. There is no
        /// skin condition, so the item key, answer and field alone pick the rows.
        /// </summary>
        private const string UpdateSurveySecondaryFieldValueCommand = @"UPDATE SurveySecondaryFieldValues SET Value = ?1
            WHERE (CAST(ItemId AS TEXT) = ?2 OR ItemTempId = ?4) AND IFNULL(AnswerId, 0) = ?6 AND FieldId = ?10;";

        /// <summary>
        /// Gives the answers of the record (server id ?1) its id; runs after the record row has it.
        /// </summary>
        private const string UpdateSurveyRecordCommand = @"UPDATE SurveyAnswers SET RecordId = ?1
            WHERE RecordTempId IN (SELECT TempId FROM SurveyRecords WHERE Id = ?3 AND SkinId = ?5) AND SkinId = ?5;";

        // Unsynced survey data. ?1 is an app id; with none bound, every app is read.
        private const string SelectUnsyncedSurveyModuleFieldValuesForAppCommand = @"SELECT v.FieldId, v.RecordId, v.RecordTempId, v.SkinId, v.Value
            FROM SurveyModuleFieldValues v
            JOIN SurveyRecords r ON (r.Id = v.RecordId OR r.TempId = v.RecordTempId) AND r.SkinId = v.SkinId
            JOIN Skins s ON s.Id = v.SkinId
            WHERE r.Synced = 0 AND (?1 IS NULL OR s.AppId = ?1);";
        /// <summary>
        /// ID repeats v.RecordId; the reader builds its value key from ID, so the key has the same
        /// parts as the answer key it is later looked up with.
        /// </summary>
        private const string SelectUnsyncedSurveyFieldValuesForAppCommand = @"SELECT v.RecordId AS ID, v.AnswerId, v.AnswerTempId, v.RecordId, v.RecordTempId, v.SkinId, v.FieldId, v.Value
            FROM SurveyFieldValues v
            JOIN SurveyRecords r ON (r.Id = v.RecordId OR r.TempId = v.RecordTempId) AND r.SkinId = v.SkinId
            JOIN Skins s ON s.Id = v.SkinId
            WHERE r.Synced = 0 AND (?1 IS NULL OR s.AppId = ?1);";
        /// <summary>
        /// The sort keeps each answer's rows together and in Index order. The reader starts a new
        /// value set whenever the item key differs from the previous row's, so this order decides
        /// how rows are grouped into sets.
        /// </summary>
        private const string SelectUnsyncedSurveySecondaryFieldValuesForAppCommand = @"SELECT v.ItemId, v.ItemTempId, v.AnswerId, v.AnswerTempId, v.RecordId, v.RecordTempId, v.SkinId, v.FieldId, v.Value, v.[Index]
            FROM SurveySecondaryFieldValues v
            JOIN SurveyRecords r ON (r.Id = v.RecordId OR r.TempId = v.RecordTempId) AND r.SkinId = v.SkinId
            JOIN Skins s ON s.Id = v.SkinId
            WHERE r.Synced = 0 AND (?1 IS NULL OR s.AppId = ?1)
            ORDER BY v.SkinId, v.RecordId, v.RecordTempId, v.AnswerId, v.AnswerTempId, v.[Index];";
        /// <summary>
        /// Sorted by skin and then rowid, which becomes the order of each survey's Fields list.
        /// </summary>
        private const string SelectSkinFieldsForAppCommand = @"SELECT f.* FROM SkinFields f JOIN Skins s ON s.Id = f.SkinId
            WHERE (?1 IS NULL OR s.AppId = ?1) ORDER BY f.SkinId, f.rowid;";
        /// <summary>
        /// Sorted by skin and rowid, which sets the order of each survey's SecondaryFields list.
        /// </summary>
        private const string SelectSurveySecondaryFieldsForAppCommand = @"SELECT f.* FROM SurveySecondaryFields f JOIN Skins s ON s.Id = f.SkinId
            WHERE (?1 IS NULL OR s.AppId = ?1) ORDER BY f.SkinId, f.rowid;";
        /// <summary>
        /// Module fields follow their Order column within each skin, and that order carries into
        /// ModuleFields.
        /// </summary>
        private const string SelectSurveyModuleFieldsCommand = @"SELECT f.* FROM SurveyModuleFields f JOIN Skins s ON s.Id = f.SkinId
            WHERE (?1 IS NULL OR s.AppId = ?1) ORDER BY f.SkinId, f.[Order];";

        /// <summary>
        /// One row per answer of each unsynced record; a record without answers gives one row with
        /// no answer.
        /// </summary>
        private const string SelectUnsyncedSurveyAnswersForAppCommand = @"SELECT a.Id AS AnswerId, a.Synced AS SASynced, a.TempId AS AnswerTempId, a.QuestionId,
                a.AddedBy, a.AddDate, a.LastUpdatedBy AS LastupdatedBy, a.LastUpdateDate,
                CASE WHEN a.SkinId IS NULL THEN r.Id ELSE a.RecordId END AS RecordId,
                CASE WHEN a.SkinId IS NULL THEN r.TempId ELSE a.RecordTempId END AS RecordTempId,
                r.eguid, r.Name AS RecordName, r.XMLDocRelated AS XmlDocRelated, r.ParentId, p.Name AS ParentName,
                s.Id AS SkinId, s.AppId, s.Name AS SkinName, s.ModuleId AS SkinModuleId, s.Type AS SkinType, e.ShowSecondaryFields, e.Mapping
            FROM SurveyRecords r
            JOIN Skins s ON s.Id = r.SkinId
            LEFT JOIN SurveyParents p ON p.Id = r.ParentId AND p.SkinId = r.SkinId
            LEFT JOIN SurveyExtras e ON e.SkinId = r.SkinId
            LEFT JOIN SurveyAnswers a ON (a.RecordId = r.Id OR a.RecordTempId = r.TempId) AND a.SkinId = r.SkinId
            WHERE r.Synced = 0 AND (?1 IS NULL OR s.AppId = ?1)
            ORDER BY r.SkinId, r.OrderIndex, a.[Order];";
        /// <summary>
        /// The All names are the same strings as the per-app queries; GetUnsyncedSurveyAnswersAsync
        /// runs them without arguments.
        /// </summary>
        private const string SelectAllUnsyncedSurveyModuleFieldValuesCommand = SelectUnsyncedSurveyModuleFieldValuesForAppCommand;
        private const string SelectAllUnsyncedSurveyFieldValuesCommand = SelectUnsyncedSurveyFieldValuesForAppCommand;
        private const string SelectAllUnsyncedSurveySecondaryFieldValuesCommand = SelectUnsyncedSurveySecondaryFieldValuesForAppCommand;
        private const string SelectAllSkinFieldsCommand = SelectSkinFieldsForAppCommand;
        private const string SelectAllSurveySecondaryFieldsCommand = SelectSurveySecondaryFieldsForAppCommand;
        private const string SelectAllUnsyncedSurveyAnswersCommand = SelectUnsyncedSurveyAnswersForAppCommand;

        // One record's values; the parameters are the record's id, temp id and skin id.
        private const string SelectSurveyFieldValuesCommand = @"SELECT AnswerId, AnswerTempId, FieldId, Value FROM SurveyFieldValues
            WHERE (RecordId = ?1 OR RecordTempId = ?2) AND SkinId = ?3;";
        /// <summary>
        /// Sorted by answer and Index, so each answer's item rows arrive together and in Index
        /// order.
        /// </summary>
        private const string SelectSurveySecondaryFieldValuesCommand = @"SELECT * FROM SurveySecondaryFieldValues
            WHERE (RecordId = ?1 OR RecordTempId = ?2) AND SkinId = ?3 ORDER BY AnswerId, AnswerTempId, [Index];";
        /// <summary>
        /// Returns every column of the record's module values; the skin must match, and either the
        /// id or the temp id may match the record.
        /// </summary>
        private const string SelectSurveyModuleFieldValuesCommand = @"SELECT * FROM SurveyModuleFieldValues
            WHERE (RecordId = ?1 OR RecordTempId = ?2) AND SkinId = ?3;";

        /// <summary>
        /// Questions of a skin (first parameter) asked under a parent (second parameter).
        /// </summary>
        private const string SelectSurveyQuestionsForParentCommand = @"SELECT q.Id, q.Question, q.AdditionalQuestion, q.Category, q.Type, q.[Order]
            FROM SurveyQuestions q JOIN SurveyQuestionsSurveyParents qp ON qp.QuestionId = q.Id AND qp.SkinId = q.SkinId
            WHERE q.SkinId = ?1 AND qp.ParentId = ?2 ORDER BY q.[Order];";

        /// <summary>
        /// Records of a parent (first parameter) in a skin (second parameter).
        /// </summary>
        private const string SelectSurveyRecordsCommand = "SELECT Id, TempId, eguid, Name FROM SurveyRecords WHERE ParentId = ?1 AND SkinId = ?2 ORDER BY OrderIndex;";

        /// <summary>
        /// Deletes the secondary values of an answer (id, temp id) of a record (id, temp id) in a skin;
        /// it returns no rows.
        /// </summary>
        private const string DeleteRedundantSurveySecondaryValuesCommand = @"DELETE FROM SurveySecondaryFieldValues
            WHERE (AnswerId = ?1 OR AnswerTempId = ?2) AND (RecordId = ?3 OR RecordTempId = ?4) AND SkinId = ?5;";

        /// <summary>
        /// Deletes one stored value: answer id, answer temp id, record id, record temp id, field and
        /// skin, IS matching the null ids too. Delete(object) would go by the one primary key that
        /// the mapping keeps for SurveyFieldValues, SkinId, and remove every value of the skin.
        /// </summary>
        private const string DeleteSurveyFieldValueCommand = @"DELETE FROM SurveyFieldValues
            WHERE AnswerId IS ?1 AND AnswerTempId IS ?2 AND RecordId IS ?3 AND RecordTempId IS ?4 AND FieldId = ?5 AND SkinId = ?6;";

        /// <summary>
        /// Holds no state of its own; the database goes to SqlSkinProvider, and the methods below
        /// connect through its Database property.
        /// </summary>
        public SqlSurveyProvider(SqlDatabase database)
            : base(database)
        {
        }

        /// <summary>
        /// Reads a stored record by its id within the survey's skin.
        /// </summary>
        public async Task<SurveyRecord> GetSurveyAnswersAsync(int recordId, Survey survey, CancellationToken cancellationToken)
        {
            // Stays null when no stored row has this id in the survey's skin; otherwise the row's
            // temp id is passed on with the id.
            string tempId;
            // This connection is disposed before the overload below is awaited.
            using (var connection = await Database.Connect())
            {
                var row = connection.Table<SurveyRecords>().FirstOrDefault(p => p.Id == recordId && p.SkinId == survey.Id);
                tempId = row == null ? null : row.TempId;
            }

            // Hands the skin id and both record ids to the overload that takes
            // SurveyRecordPrimitives, passing the cancellation token through.
            return await GetSurveyAnswersAsync(survey.Id, new SurveyRecordPrimitives { Id = recordId, TempId = tempId }, cancellationToken);
        }

        /// <summary>
        /// Always throws NotSupportedException.
        /// </summary>
        public Task<Tuple<int, int, string, string>> SaveSurveyAnswerAsync(string parentName, SurveyRecordPrimitives record, Survey survey, SurveyRecord surveyRecord, string logInfo, CancellationToken cancellationToken)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Always throws NotSupportedException.
        /// </summary>
        public Task<IList<SurveyObject>> GetReportSurveyRecordAsync(Skin skin, int reportId, CancellationToken cancellationToken)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Runs the commands of an update in one database transaction. A file move moves the file,
        /// when it exists, and runs its SQL updates. A record update gives the record, its values and
        /// the answers in NewAns their server ids, runs its command and stores its sync state.
        /// </summary>
        private async Task Transaction(Update update)
        {
            // Each update opens its own connection, which is disposed only after commit or
            // rollback.
            using (var connection = await Database.Connect())
            {
                // Writers that take Database.WriteLock run one at a time, so no other locked write
                // can slip its statements into this transaction.
                lock (Database.WriteLock)
                {
                    connection.BeginTransaction();
                    try
                    {
                        // Commands run in list order. A command is handled by whichever branch its
                        // type matches, and a failure in any statement rolls back all SQL this
                        // update ran.
                        foreach (var command in update.Commands)
                        {
                            var fileMove = command as FileMove;
                            if (fileMove != null)
                            {
                                // A missing source file skips the move, but its SQL still runs, so
                                // the stored path changes either way. Equal paths are skipped
                                // because deleting the destination would delete the source.
                                if (File.Exists(fileMove.FromPath) && fileMove.FromPath != fileMove.ToPath)
                                {
                                    // CreateDirectory does nothing when the folder exists, and
                                    // Delete does nothing when no file is there; the Delete clears
                                    // the way because File.Move throws if the destination exists.
                                    Directory.CreateDirectory(Path.GetDirectoryName(fileMove.ToPath));
                                    File.Delete(fileMove.ToPath);
                                    File.Move(fileMove.FromPath, fileMove.ToPath);
                                }

                                // Each update is bound through Execute; the UpdateSurvey...Command
                                // constants show which ?N each group position feeds.
                                foreach (var sqlUpdate in fileMove.Updates)
                                    Execute(connection, sqlUpdate.Command, sqlUpdate.ParameterGroups);
                            }

                            var record = command as SqlUpdateSkinRecord;
                            if (record != null)
                            {
                                // Only a positive server id is written; with 0 the rows keep their
                                // temp ids, and only the command, answer ids and sync flag apply.
                                // The record row gets its id first because
                                // UpdateSurveyRecordCommand finds the record by Id = ?3.
                                if (record.RecordId > 0)
                                {
                                    connection.Execute("UPDATE SurveyRecords SET Id = ? WHERE TempId = ? AND SkinId = ?;", record.RecordId, record.RecordTempId, record.SkinId);
                                    // The three value tables get the same record id, found by temp
                                    // id and skin, so later lookups by RecordId find them.
                                    foreach (var table in new[] { "SurveyFieldValues", "SurveyModuleFieldValues", "SurveySecondaryFieldValues" })
                                        connection.Execute("UPDATE " + table + " SET RecordId = ? WHERE RecordTempId = ? AND SkinId = ?;", record.RecordId, record.RecordTempId, record.SkinId);
                                }

                                // With null groups nothing is bound, and the command's WHERE
                                // clause matches no row.
                                Execute(connection, record.Command, record.ParameterGroups);

                                // NewAns maps answer temp ids to server ids, and a null map counts
                                // as empty. Example: { "a9": 41 } sets Id 41 on answer "a9" and
                                // AnswerId 41 on its field and secondary values in this skin.
                                foreach (var answer in record.NewAns ?? new Dictionary<string, int>())
                                {
                                    connection.Execute("UPDATE SurveyAnswers SET Id = ? WHERE TempId = ? AND SkinId = ?;", answer.Value, answer.Key, record.SkinId);
                                    connection.Execute("UPDATE SurveyFieldValues SET AnswerId = ? WHERE AnswerTempId = ? AND SkinId = ?;", answer.Value, answer.Key, record.SkinId);
                                    connection.Execute("UPDATE SurveySecondaryFieldValues SET AnswerId = ? WHERE AnswerTempId = ? AND SkinId = ?;", answer.Value, answer.Key, record.SkinId);
                                }

                                // Convert.ToByte turns the flag into 1 or 0. The OR matches the
                                // row by id once the id is set above, or by temp id when no id was
                                // given.
                                connection.Execute("UPDATE SurveyRecords SET Synced = ? WHERE (Id = ? OR TempId = ?) AND SkinId = ?;", Convert.ToByte(record.Synced), record.RecordId, record.RecordTempId, record.SkinId);
                            }
                        }

                        // Commit is reached only after every command in the update has run without
                        // throwing.
                        connection.Commit();
                    }
                    catch (Exception)
                    {
                        // Rollback undoes this update's SQL, and throw; rethrows the same
                        // exception to the caller.
                        connection.Rollback();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Runs the command with its parameter groups bound one after another.
        /// </summary>
        private static void Execute(SQLite.SQLiteConnection connection, string command, List<List<object>> parameterGroups)
        {
            // Groups are flattened in order into one positional argument array, so a parameter's
            // ?N is its position across all groups. Example: groups [a, b, c] and [d, e] bind d as
            // ?4. Null groups bind nothing.
            connection.Execute(command, parameterGroups == null ? new object[0] : parameterGroups.SelectMany(g => g).ToArray());
        }

        /// <summary>
        /// The file keeps its name but moves into the Media folder under the app storage directory,
        /// and the stored value becomes just that file name. A null answer picks the module value
        /// command, a null valueSet the field value command, and anything else the secondary value
        /// command.
        /// </summary>
        public async Task UpdateMediaPath(string path, string fieldId, SurveySecondaryValueSet valueSet, SurveyAnswer answer, SurveyRecordPrimitives record, int skinId)
        {
            // Task.Run keeps the file work and the locked transaction off the calling thread;
            // awaiting it passes any exception on to the caller.
            await Task.Run(async () =>
            {
                var fileMove = new FileMove
                {
                    FromPath = path,
                    ToPath = Path.Combine(Path.Combine(App.StorageDirectory.FullName, MediaDirectory), Path.GetFileName(path)),
                    Updates = new List<SqlUpdate>
                    {
                        new SqlUpdate
                        {
                            Command = answer == null ? UpdateSurveyModuleFieldValueCommand : valueSet == null ? UpdateSurveyFieldValueCommand : UpdateSurveySecondaryFieldValueCommand,
                            ParameterGroups = answer == null ? null :
                                valueSet == null ? new List<List<object>>
                                {
                                    new List<object>
                                    {
                                        // Gives ?1 the file name, ?2 and ?4 the record key, ?6 the
                                        // skin and ?7 the field; the second group then supplies ?9
                                        // the answer id. Example: record Id 15 gives "15", while
                                        // record Id 0 with temp id "t1" gives "t1".
                                        Path.GetFileName(path), (record.Id > 0 ? record.Id.ToString() : record.TempId), "|", (record.Id > 0 ? record.Id.ToString() : record.TempId), "|", skinId, fieldId
                                    },
                                    new List<object>
                                    {
                                        Path.GetFileName(path), answer.Id, "|", answer.Id, "|", fieldId
                                    }
                                } : new List<List<object>>
                                {
                                    new List<object>
                                    {
                                        // The item key uses the temp id only when the id is
                                        // exactly 0. The second group supplies ?6 the answer id
                                        // and ?10 the field.
                                        Path.GetFileName(path), valueSet.Id == 0 ? valueSet.TempId : valueSet.Id.ToString(), "|", valueSet.Id == 0 ? valueSet.TempId : valueSet.Id.ToString()
                                    },
                                    new List<object>
                                    {
                                        Path.GetFileName(path), answer.Id, "|", answer.Id, "|", fieldId
                                    }
                                }

                        }
                    }
                };
                // The move and its SQL update run as a one-command Update through Transaction.
                await Transaction(new Update { Commands = new List<Command> { fileMove } });
            });
        }

        /// <summary>
        /// Packs the record's server id, answer ids and sync flag into one SqlUpdateSkinRecord and
        /// runs it through Transaction.
        /// </summary>
        public async Task UpdateSurveyRecordAsync(SurveyRecordPrimitives record, int skinId, Dictionary<string, int> newAns, Dictionary<string, int> newSec, bool synced)
        {
            await Task.Run(async () =>
            {
                // With record.Id 0 no group is built, so the command changes no answer rows.
                // Otherwise the group binds the record key to ?1 and ?3 and skinId to ?5; for
                // example, Id 15 in skin 3 gives ["15", "|", "15", "|", 3].
                var command = new SqlUpdateSkinRecord
                {
                    Command = UpdateSurveyRecordCommand,
                    ParameterGroups = record.Id == 0 ? null : new List<List<object>>
                {
                    new List<object> { record.Id > 0 ? record.Id.ToString() : record.TempId, "|", record.Id > 0 ? record.Id.ToString() : record.TempId, "|", skinId }
                },
                    RecordId = record.Id,
                    RecordTempId = record.TempId,
                    SkinId = skinId,
                    Synced = synced,
                    NewAns = newAns
                };
                var c = new Update { Commands = new List<Command> { command } };
                await Transaction(c);
            });
        }
        #region Private

        /// <summary>
        /// Reads every row of eight survey tables regardless of sync state and stores each table as
        /// one JSON array string; the connection is disposed once the SurveyDB is built.
        /// </summary>
        public async Task<SurveyDB> GetAllSurveyRecords(CancellationToken cancellationToken)
        {
            using (var connection = await Database.Connect())
                return new SurveyDB
                {
                    surveyRecords = JsonConvert.SerializeObject(connection.Query<SurveyRecords>("SELECT * FROM SurveyRecords")),
                    surveyAnswers = JsonConvert.SerializeObject(connection.Query<SurveyAnswers>("SELECT * FROM SurveyAnswers")),
                    surveyQuestions = JsonConvert.SerializeObject(connection.Query<SurveyQuestions>("SELECT * FROM SurveyQuestions")),
                    surveyFieldValues = JsonConvert.SerializeObject(connection.Query<SurveyFieldValues>("SELECT * FROM SurveyFieldValues")),
                    surveyModuleFieldValues = JsonConvert.SerializeObject(connection.Query<SurveyModuleFieldValues>("SELECT * FROM SurveyModuleFieldValues")),
                    surveyModuleFields = JsonConvert.SerializeObject(connection.Query<SurveyModuleFields>("SELECT * FROM SurveyModuleFields")),
                    surveySecondaryFields = JsonConvert.SerializeObject(connection.Query<SurveySecondaryFields>("SELECT * FROM SurveySecondaryFields")),
                    surveySecondaryFieldValues = JsonConvert.SerializeObject(connection.Query<SurveySecondaryFieldValues>("SELECT * FROM SurveySecondaryFieldValues"))
                };
        }

        /// <summary>
        /// Always throws NotSupportedException.
        /// </summary>
        public SkinTuple GetSkinForCaching(string xml)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Always throws NotSupportedException.
        /// </summary>
        public List<SurveyParent> GetSurveyParents(string xml)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Always throws NotSupportedException.
        /// </summary>
        public List<SurveyObject> GetReportSurveyRecord(Skin skin, string xml)
        {
            throw new NotSupportedException();
        }
        #endregion


        /// <summary>
        /// Json.NET writes a dictionary as a JSON object with string keys. With an array contract,
        /// this dictionary type is instead written as an array of its KeyValuePair entries, each
        /// with Key and Value, so the SurveyRecordPrimitives keys keep their fields.
        /// </summary>
        private class DictionaryAsArrayResolver : Newtonsoft.Json.Serialization.DefaultContractResolver
        {
            protected override Newtonsoft.Json.Serialization.JsonContract CreateContract(Type objectType)
            {
                // Only this exact dictionary type is changed; every other type gets the default
                // contract.
                if (objectType == typeof(Dictionary<SurveyRecordPrimitives, SurveyRecord>))
                    return CreateArrayContract(objectType);
                return base.CreateContract(objectType);
            }
        }
        /// <summary>
        /// Returns one tuple per unsynced record: app id, survey, parent, record primitives, and
        /// the record with its answers. Lookup tables are built first, keyed by comma-joined ids,
        /// and the answer rows then join them together.
        /// </summary>
        public async Task<IList<Tuple<int, Survey, SurveyParent, SurveyRecordPrimitives, SurveyRecord>>> GetUnsyncedSurveyAnswersAsync(CancellationToken cancellationToken)
        {
            using (var connection = await Database.Connect())
            {
                // Field definitions are keyed by skin id and values by string keys. Record keys
                // join skin, record id and record temp id, and answer keys add the answer id and
                // temp id; a null temp id prints as nothing, e.g. skin 3, record 15, no temp id,
                // answer 41, temp "a9" gives "3,15,,41,a9".
                var fieldsData = new Dictionary<int, IList<FieldInfo>>();
                var fieldsValues = new Dictionary<string, IDictionary<string, string>>();

                var moduleFieldsData = new Dictionary<int, IList<FieldInfo>>();
                var moduleFieldsValues = new Dictionary<string, IDictionary<string, string>>();

                var secondaryFieldsData = new Dictionary<int, IList<FieldInfo>>();
                var secondaryFieldsValues = new Dictionary<string, IList<SurveySecondaryValueSet>>();
                var surveyRecords = new Dictionary<string, Tuple<int, Survey, SurveyParent, SurveyRecordPrimitives, SurveyRecord>>();

                var rows = connection.Query<SurveyModuleFieldValuesDTO>(SelectAllUnsyncedSurveyModuleFieldValuesCommand);
                foreach (var value in rows)
                {
                    var recordId = value.RecordId;
                    var recordTempId = value.RecordTempId;
                    var skinId = value.SkinId;

                    // Values of one record share this key; a second value for the same field under
                    // one key makes Add throw.
                    var key = $"{skinId},{recordId},{recordTempId}";
                    if (moduleFieldsValues.ContainsKey(key)) moduleFieldsValues[key].Add(value.FieldId, value.Value);
                    else moduleFieldsValues.Add(key, new Dictionary<string, string> { { value.FieldId, value.Value } });
                }

                var fieldValueRows = connection.Query<UnSyncedSurveyFieldValuesDTO>(SelectAllUnsyncedSurveyFieldValuesCommand);
                foreach (var value in fieldValueRows)
                {

                    var valueId = value.ID;
                    var answerId = value.AnswerId;
                    var answerTempId = value.AnswerTempId;
                    var recordId = value.RecordId;
                    var recordTempId = value.RecordTempId;
                    var skinId = value.SkinId;

                    // valueId is the record id, so this key has the same parts as answerKey below;
                    // a value reaches its answer only when both rows carry the same record id,
                    // temp id, answer id and answer temp id.
                    var key = $"{skinId},{valueId},{recordTempId},{answerId},{answerTempId}";
                    if (fieldsValues.ContainsKey(key)) fieldsValues[key].Add(value.FieldId, value.Value);
                    else fieldsValues.Add(key, new Dictionary<string, string> { { value.FieldId, value.Value } });
                }

                var unsyncedValueRows = connection.Query<UnSyncedSurveySecondaryFieldValuesDTO>(SelectAllUnsyncedSurveySecondaryFieldValuesCommand);
                // Item key of the previous row; a row with the same item key joins the last set,
                // and any other key starts a new one.
                string last = null;

                foreach (var value in unsyncedValueRows)
                {

                    //Get Sec Field Values 
                    var itemId = value.ItemId;
                    var itemTemporaryId = value.ItemTempId;

                    var answerId = value.AnswerId;
                    var answerTemporaryId = value.AnswerTempId;

                    var recordId = value.RecordId;
                    var recordTempId = value.RecordTempId;

                    var skinId = value.SkinId;

                    var key = $"{skinId},{recordId},{recordTempId},{answerId},{answerTemporaryId}";
                    // Server id as text, or the temp id when the id is 0.
                    var listKey = itemId == 0 ? itemTemporaryId : itemId.ToString();
                    if (!secondaryFieldsValues.ContainsKey(key)) secondaryFieldsValues[key] = new List<SurveySecondaryValueSet>();

                    // The indexer overwrites a repeated field within one item. Example: rows (item
                    // 7, A), (item 7, B), (temp "x", A) give the sets 7 {A, B} and "x" {A}.
                    if (last == listKey) secondaryFieldsValues[key].Last().ValueDictionary[value.FieldId] = value.Value;
                    else
                    {
                        last = listKey;
                        secondaryFieldsValues[key].Add(new SurveySecondaryValueSet { Id = itemId, TempId = itemTemporaryId, ValueDictionary = new Dictionary<string, string> { { value.FieldId, value.Value } } });
                    }
                }


                //Survey Fields
                var fieldRows = connection.Query<FieldDTO>(SelectAllSkinFieldsCommand);
                foreach (var field in fieldRows)
                {
                    var skinId = field.SkinId;
                    // Flags are stored as integers, and only 1 means true. Items splits a comma
                    // list, so "S,M,L" gives three items, while null stays null. MSG is copied for
                    // skin fields only.
                    var f = new FieldInfo
                    {
                        Id = field.Id,
                        Increment = field.Increment == 1,
                        IsScannable = field.IsScannable == 1,
                        Items = field.Items == null ? null : field.Items.Split(','),
                        Label = field.Label,
                        Required = field.Required == 1,
                        Retain = field.Retain == 1,
                        AllowDuplicates = field.AllowDuplicates == 1,
                        ReadOnly = field.ReadOnly == 1,
                        Type = (FieldType)field.Type,
                        MSG = field.MSG
                    };
                    // Lists grow in query order, so each skin's fields keep the order the query
                    // sorted them in.
                    if (fieldsData.ContainsKey(skinId)) fieldsData[skinId].Add(f);
                    else fieldsData.Add(skinId, new List<FieldInfo> { f });
                }

                //Survey Secondary Fields
                fieldRows = connection.Query<FieldDTO>(SelectAllSurveySecondaryFieldsCommand);
                foreach (var field in fieldRows)
                {
                    var skinId = field.SkinId;
                    // Same mapping as for skin fields, without MSG.
                    var f = new FieldInfo
                    {
                        Id = field.Id,
                        Increment = field.Increment == 1,
                        IsScannable = field.IsScannable == 1,
                        Items = field.Items == null ? null : field.Items.Split(','),
                        Label = field.Label,
                        Required = field.Required == 1,
                        Retain = field.Retain == 1,
                        AllowDuplicates = field.AllowDuplicates == 1,
                        ReadOnly = field.ReadOnly == 1,
                        Type = (FieldType)field.Type
                    };
                    if (secondaryFieldsData.ContainsKey(skinId)) secondaryFieldsData[skinId].Add(f);
                    else secondaryFieldsData.Add(skinId, new List<FieldInfo> { f });
                }

                //Survey Module Fields
                fieldRows = connection.Query<FieldDTO>(SelectSurveyModuleFieldsCommand);
                foreach (var field in fieldRows)
                {
                    var skinId = field.SkinId;
                    // Same mapping again, here for module fields in their Order sequence.
                    var f = new FieldInfo
                    {
                        Id = field.Id,
                        Increment = field.Increment == 1,
                        IsScannable = field.IsScannable == 1,
                        Items = field.Items == null ? null : field.Items.Split(','),
                        Label = field.Label,
                        Required = field.Required == 1,
                        Retain = field.Retain == 1,
                        AllowDuplicates = field.AllowDuplicates == 1,
                        ReadOnly = field.ReadOnly == 1,
                        Type = (FieldType)field.Type
                    };
                    if (moduleFieldsData.ContainsKey(skinId)) moduleFieldsData[skinId].Add(f);
                    else moduleFieldsData.Add(skinId, new List<FieldInfo> { f });
                }

                // Rows come sorted by skin, record order and answer order, so answers are appended
                // to their record in Order sequence.
                var unsyncedRows = connection.Query<UnSyncedSurveyAnswersDTO>(SelectAllUnsyncedSurveyAnswersCommand);

                // These caches let rows of the same skin, parent or record share one object, and
                // the first row's names are kept.
                var surveys = new Dictionary<int, Survey>();
                var surveyParents = new Dictionary<string, SurveyParent>();
                var surveyRecordNames = new Dictionary<string, SurveyRecordPrimitives>();
                foreach (var sr in unsyncedRows)
                {

                    var surveySynced = sr.SASynced;

                    var surveyAppId = sr.AppId;

                    var skinId = sr.SkinId;
                    // Created once per skin. Fields uses the indexer, so a skin needs at least one
                    // SkinFields row, whereas missing module or secondary fields just give null.
                    // Mapping is parsed from the JSON text in SurveyExtras.
                    if (!surveys.ContainsKey(skinId))
                    {
                        surveys.Add(skinId, new Survey()
                        {
                            Id = skinId,
                            Name = sr.SkinName,
                            Fields = fieldsData[skinId],
                            ModuleFields = moduleFieldsData.ContainsKey(skinId) ? moduleFieldsData[skinId] : null,
                            ModuleId = sr.SkinModuleId,
                            SecondaryFields = secondaryFieldsData.ContainsKey(skinId) ? secondaryFieldsData[skinId] : null,
                            ShowSecondaryFields = sr.ShowSecondaryFields == 1,
                            Type = (SkinType)sr.SkinType,
                            Mapping = JsonConvert.DeserializeObject<Dictionary<string, string>>(sr.Mapping)
                        });
                    }

                    //Handle Parent

                    var recordId = sr.RecordId;
                    var recordTempId = sr.RecordTempId;
                    var recordEguid = sr.eguid;

                    var parentId = sr.ParentId;
                    // Parents are keyed per skin, so equal parent ids in two skins stay apart.
                    var spKey = $"{skinId},{parentId}";
                    if (!surveyParents.ContainsKey(spKey))
                    {
                        surveyParents.Add(spKey, new SurveyParent
                        {
                            Id = parentId,
                            Name = sr.ParentName
                        });
                    }

                    // Record ids come from the answer row when there is one and from the record
                    // row otherwise, as the query's CASE chooses.
                    var srKey = $"{skinId},{recordId},{recordTempId}";
                    if (!surveyRecordNames.ContainsKey(srKey))
                    {
                        surveyRecordNames.Add(srKey, new SurveyRecordPrimitives
                        {
                            Id = recordId,
                            Name = sr.RecordName,
                            Eguid = recordEguid,
                            TempId = recordTempId
                        });
                    }

                    var answerId = sr.AnswerId;
                    var answerTempId = sr.AnswerTempId;

                    // Built from the same parts as the field and secondary value keys, so it finds
                    // this answer's values.
                    var answerKey = $"{skinId},{recordId},{recordTempId},{answerId},{answerTempId}";

                    SurveyAnswer answer;
                    // A row with answer id 0 and no temp id carries no answer, but it still
                    // creates the record below.
                    if (answerId == 0 && answerTempId == null) answer = null;
                    else
                    {
                        // Dates go through DateTime.Parse, which follows the current culture. An
                        // answer with no stored values gets empty collections, not null.
                        answer = new SurveyAnswer
                        {
                            AddDate = DateTime.Parse(sr.AddDate),
                            AddedBy = sr.AddedBy,
                            FieldData = fieldsValues.ContainsKey(answerKey) ? fieldsValues[answerKey] : new Dictionary<string, string>(),
                            Id = answerId,
                            LastUpdateDate = DateTime.Parse(sr.LastUpdateDate),
                            LastUpdatedBy = sr.LastupdatedBy,
                            Question = new SurveyQuestion { Id = sr.QuestionId },
                            SecondaryFieldData = secondaryFieldsValues.ContainsKey(answerKey) ? secondaryFieldsValues[answerKey] : new List<SurveySecondaryValueSet>(),
                            TempId = answerTempId
                        };
                    }

                    var recordKey = $"{skinId},{recordId},{recordTempId}";
                    // The first row of a record creates its tuple, and later rows add their
                    // answers to it; recordKey has the same text as srKey.
                    if (!surveyRecords.ContainsKey(recordKey))
                    { 
                        surveyRecords.Add(recordKey, new Tuple<int, Survey, SurveyParent, SurveyRecordPrimitives, SurveyRecord>(surveyAppId, surveys[skinId], surveyParents[spKey], surveyRecordNames[srKey], 
                            new SurveyRecord { Answers = answer == null ? new List<SurveyAnswer> { } : new List<SurveyAnswer> { answer }, ModuleFieldValues = moduleFieldsValues.ContainsKey(recordKey) ? moduleFieldsValues[recordKey] : null }));
                    }
                    else surveyRecords[recordKey].Item5.Answers.Add(answer);
                }

                // One tuple for each distinct skin, record id and record temp id.
                return surveyRecords.Values.ToList();
            }
        }
    }
}
