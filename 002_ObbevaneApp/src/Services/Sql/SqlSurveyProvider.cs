using Newtonsoft.Json;
using Obbevan.eApp.DTO;
using Obbevan.eApp.Entities;
using Obbevan.eApp.Models;
using Obbevan.eApp.Mvvm;
using Obbevan.eApp.Services.Sql.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Obbevan.eApp.Services.Sql
{
    public partial class SqlSurveyProvider : SqlSkinProvider, ISurveyProvider
    {
        /// <summary>
        /// Rewrites stored media references to the bare file name after moving the file. record is
        /// read only when answer is set and valueSet is null.
        /// </summary>
        public async Task UpdateMediaPath(string path, string fieldId, SurveySecondaryValueSet valueSet, SurveyAnswer answer, SurveyRecordPrimitives record, int skinId)
        {
            await Task.Run(async () =>
            {
                // The file is moved into MediaDirectory under storage, keeping only its file name.
                // Files with the same name from different folders map to the same target path.
                var fileMove = new FileMove
                {
                    FromPath = path,
                    ToPath = Path.Combine(Path.Combine(App.StorageDirectory.FullName, MediaDirectory), Path.GetFileName(path)),
                    Updates = new List<SqlUpdate>
                    {
                        new SqlUpdate
                        {
                            // With no answer, the module field value command runs with null
                            // parameters. With an answer and no value set, the primary field value
                            // command runs; otherwise the secondary one runs.
                            Command = answer == null ? UpdateSurveyModuleFieldValueCommand : valueSet == null ? UpdateSurveyFieldValueCommand : UpdateSurveySecondaryFieldValueCommand,
                            ParameterGroups = answer == null ? null :
                                valueSet == null ? new List<List<object>>
                                {
                                    new List<object>
                                    {
                                        // A synced record, with Id greater than 0, is referenced
                                        // by its numeric id; an unsynced one by its TempId. The id
                                        // is passed twice around a "|" separator, so the command
                                        // can match either form.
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
                                        // Value sets use TempId only when Id is exactly 0, unlike
                                        // records, which test Id greater than 0.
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
                // The move and the path updates go through Transaction as a single Update.
                await Transaction(new Update { Commands = new List<Command> { fileMove } });
            });
        }

        /// <summary>
        /// newSec is not passed on; only newAns reaches the update command.
        /// </summary>
        public async Task UpdateSurveyRecordAsync(SurveyRecordPrimitives record, int skinId, Dictionary<string, int> newAns, Dictionary<string, int> newSec, bool synced)
        {
            await Task.Run(async () =>
            {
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
        /// Dumps each survey table whole as a JSON string per table, all read on one connection.
        /// </summary>
        private async Task<SurveyDB> ExportJSON()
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

        public SkinTuple GetSkinForCaching(string v)
        {
            throw new NotSupportedException();
        }

        public List<SurveyParent> GetSurveyParents(string xml)
        {
            throw new NotSupportedException();
        }

        public List<SurveyObject> GetReportSurveyRecord(Skin skin, string v)
        {
            throw new NotSupportedException();
        }
        #endregion


        /// <summary>
        /// Serialises a record-keyed dictionary as an array, because Json.NET object keys must be
        /// strings and SurveyRecordPrimitives is not.
        /// </summary>
        private class DictionaryAsArrayResolver : Newtonsoft.Json.Serialization.DefaultContractResolver
        {
            protected override Newtonsoft.Json.Serialization.JsonContract CreateContract(Type objectType)
            {
                if (objectType == typeof(Dictionary<SurveyRecordPrimitives, SurveyRecord>))
                    return CreateArrayContract(objectType);
                return base.CreateContract(objectType);
            }
        }
        /// <summary>
        /// Builds unsynced records in memory from several queries on one connection. Values are
        /// gathered first, then field definitions per skin, then answer rows are joined to them by
        /// string keys.
        /// </summary>
        private async Task<IList<Tuple<int, Survey, SurveyParent, SurveyRecordPrimitives, SurveyRecord>>> GetUnsyncedSurveyRecords()
        {
            using (var connection = await Database.Connect())
            {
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

                    // Same format as recordKey, skin, record id and temp id, so the module values
                    // attach to the grouped record. For example, skin 3, record 0, temp "t1" gives
                    // "3,0,t1".
                    var key = $"{skinId},{recordId},{recordTempId}";
                    // Dictionary.Add throws if the same field id appears twice for one record.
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

                    // This key uses the value's own ID where answerKey uses the record id. The two
                    // only match when those numbers are equal; otherwise the answer gets an empty
                    // FieldData.
                    var key = $"{skinId},{valueId},{recordTempId},{answerId},{answerTempId}";
                    if (fieldsValues.ContainsKey(key)) fieldsValues[key].Add(value.FieldId, value.Value);
                    else fieldsValues.Add(key, new Dictionary<string, string> { { value.FieldId, value.Value } });
                }

                var unsyncedValueRows = connection.Query<UnSyncedSurveySecondaryFieldValuesDTO>(SelectAllUnsyncedSurveySecondaryFieldValuesCommand);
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

                    // This must match answerKey, built from skin, record id, record temp id,
                    // answer id and answer temp id, or no secondary values would attach to their
                    // answer. Note that fieldsValues is keyed with the value id in the record id
                    // slot instead.
                    var key = $"{skinId},{recordId},{recordTempId},{answerId},{answerTemporaryId}";
                    var listKey = itemId == 0 ? itemTemporaryId : itemId.ToString();
                    if (!secondaryFieldsValues.ContainsKey(key)) secondaryFieldsValues[key] = new List<SurveySecondaryValueSet>();

                    // Rows arrive in query order, so consecutive rows with the same item id or
                    // temp id form one value set. When the item key changes, a new set is started.
                    // If the same item shows up again later, after a different item, it becomes a
                    // second set rather than merging. A change of answer key does not reset last,
                    // so a new answer that starts with the same item key as the end of the
                    // previous one would write into that answer's last set, or throw if its list
                    // is still empty.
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
                    if (fieldsData.ContainsKey(skinId)) fieldsData[skinId].Add(f);
                    else fieldsData.Add(skinId, new List<FieldInfo> { f });
                }

                //Survey Secondary Fields
                fieldRows = connection.Query<FieldDTO>(SelectAllSurveySecondaryFieldsCommand);
                foreach (var field in fieldRows)
                {
                    var skinId = field.SkinId;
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

                var unsyncedRows = connection.Query<UnSyncedSurveyAnswersDTO>(SelectAllUnsyncedSurveyAnswersCommand);

                var surveys = new Dictionary<int, Survey>();
                var surveyParents = new Dictionary<string, SurveyParent>();
                var surveyRecordNames = new Dictionary<string, SurveyRecordPrimitives>();
                foreach (var sr in unsyncedRows)
                {

                    var surveySynced = sr.SASynced;

                    var surveyAppId = sr.AppId;

                    var skinId = sr.SkinId;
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
                    // Parents are shared per skin and parent id, so records under the same parent
                    // reuse one SurveyParent instance.
                    var spKey = $"{skinId},{parentId}";
                    if (!surveyParents.ContainsKey(spKey))
                    {
                        surveyParents.Add(spKey, new SurveyParent
                        {
                            Id = parentId,
                            Name = sr.ParentName
                        });
                    }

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

                    var answerKey = $"{skinId},{recordId},{recordTempId},{answerId},{answerTempId}";

                    SurveyAnswer answer;
                    // A row with answer id 0 and no temp id is a record with no answers; it yields
                    // an empty Answers list rather than a null entry.
                    if (answerId == 0 && answerTempId == null) answer = null;
                    else
                    {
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
                    // The first answer row creates the tuple. Its app id, survey, parent and
                    // primitives are fixed from that row; later rows only add answers.
                    if (!surveyRecords.ContainsKey(recordKey))
                    { 
                        surveyRecords.Add(recordKey, new Tuple<int, Survey, SurveyParent, SurveyRecordPrimitives, SurveyRecord>(surveyAppId, surveys[skinId], surveyParents[spKey], surveyRecordNames[srKey], 
                            new SurveyRecord { Answers = answer == null ? new List<SurveyAnswer> { } : new List<SurveyAnswer> { answer }, ModuleFieldValues = moduleFieldsValues.ContainsKey(recordKey) ? moduleFieldsValues[recordKey] : null }));
                    }
                    else surveyRecords[recordKey].Item5.Answers.Add(answer);
                }

                // One entry per skin, record id and temp id. Order follows first appearance in the
                // answers query.
                return surveyRecords.Values.ToList();
            }
        }
    }
}
