/*
 * Reads locally stored survey data that has not yet been synced for one app and builds it into
 * survey, parent, record and answer objects. It also lists the records under one parent for a
 * skin. GetUnsyncedSurveyAnswersAsync runs seven queries on one connection. The first six fill
 * lookup dictionaries of field definitions and field values, keyed by skin id or by comma-joined
 * id strings. The last query walks the answer rows and joins each one to those lookups, so every
 * key format built in the earlier loops must match the one built in the answer loop.
 * GetSurveyRecordsAsync pairs the skin's record type from SurveyExtras with the record rows for a
 * parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Obbevan.eApp.Entities;
using Obbevan.eApp.DTO;
using Obbevan.eApp.Models;
using Newtonsoft.Json;

namespace Obbevan.eApp.Services.Sql
{
    public partial class SqlSurveyProvider : SqlSkinProvider, ISurveyProvider
    {
        /// <summary>
        /// Returns one tuple per distinct skin and record pair found among the unsynced answer
        /// rows. Every lookup is filled before the answer rows are walked, so the order of the
        /// queries below matters.
        /// </summary>
        public async Task<IList<Tuple<Survey, SurveyParent, SurveyRecordPrimitives, SurveyRecord>>> GetUnsyncedSurveyAnswersAsync(int appId, CancellationToken cancellationToken)
        {
            // The connection is disposed when the block ends, so every query and all the object
            // building happen inside it.
            using (var conn = await this.Database.Connect())
            {
                // Field definitions per skin id, attached as Survey.Fields. The answer loop reads
                // this with the indexer, so each skin that has answers needs an entry here.
                Dictionary<int, IList<FieldInfo>> fieldsBySkin = new Dictionary<int, IList<FieldInfo>>();
                // Per-answer field values, keyed by a five-part string. The answer loop reads them
                // back with the key it builds itself.
                Dictionary<string, IDictionary<string, string>>
                    valuesByAnswer = new Dictionary<string, IDictionary<string, string>>();
                Dictionary<int, IList<FieldInfo>>
                    moduleFieldsBySkin = new Dictionary<int, IList<FieldInfo>>();
                // Module field values per record, keyed as skin, record id, record temp id. For
                // skin 3, record id 0 and temp id t1 the key is "3,0,t1". The answer loop builds
                // the same string, so values saved with only a temp id still match.
                Dictionary<string, IDictionary<string, string>>
                    valuesByRecord = new Dictionary<string, IDictionary<string, string>>();
                Dictionary<int, IList<FieldInfo>>
                    secondaryFieldsBySkin = new Dictionary<int, IList<FieldInfo>>();
                // Secondary value sets per answer, one SurveySecondaryValueSet per item, in the
                // order the rows arrive.
                Dictionary<string, IList<SurveySecondaryValueSet>>
                    secondaryValuesByAnswer = new Dictionary<string, IList<SurveySecondaryValueSet>>();

                // Final result with one entry per record key. The first answer row for a record
                // creates the tuple, and later rows add to its answer list.
                Dictionary<string, Tuple<Survey, SurveyParent, SurveyRecordPrimitives, SurveyRecord>>
                    recordsByKeys = new Dictionary<string, Tuple<Survey, SurveyParent, SurveyRecordPrimitives, SurveyRecord>>();

                var moduleFieldValueRows = conn.Query<SurveyModuleFieldValuesDTO>(SelectUnsyncedSurveyModuleFieldValuesForAppCommand, appId);
                foreach (var row in moduleFieldValueRows)
                {
                    var recordId = row.RecordId;
                    var recordTempId = row.RecordTempId;
                    var skinId = row.SkinId;
                    var recordKey = String.Format("{0},{1},{2}", skinId, recordId, recordTempId);
                    if (valuesByRecord.ContainsKey(recordKey))
                    {
                        // Dictionary.Add throws ArgumentException if the same field id appears
                        // twice under one record key.
                        valuesByRecord[recordKey].Add(row.FieldId, row.Value);
                    }
                    else
                    {
                        valuesByRecord.Add(recordKey,
                            new Dictionary<string, string>() 
                            {
                                { row.FieldId, row.Value }
                            });
                    }
                }

                var fieldValueRows = conn.Query<UnSyncedSurveyFieldValuesDTO>(SelectUnsyncedSurveyFieldValuesForAppCommand, appId);
                foreach (var row in fieldValueRows)
                {
                    var id = row.ID;
                    var answerId = row.AnswerId;
                    var answerTempId = row.AnswerTempId;
                    var recordTempId = row.RecordTempId;
                    var skinId = row.SkinId;
                    // The parts are skin, row.ID, record temp id, answer id and answer temp id.
                    // The answer loop uses the record id in the second slot, so values are only
                    // found when row.ID holds that record id.
                    var answerKey = String.Format("{0},{1},{2},{3},{4}", skinId, id, recordTempId, answerId, answerTempId);
                    if (valuesByAnswer.ContainsKey(answerKey))
                    {
                        valuesByAnswer[answerKey].Add(row.FieldId, row.Value);
                    }
                    else
                    {
                        valuesByAnswer.Add(answerKey,
                            new Dictionary<string, string>() 
                            {
                                { row.FieldId, row.Value }
                            });
                    }
                }

                // Remembers the item key of the previous row, so that rows for one item can be
                // merged as they stream in.
                var secondaryFieldValueRows = conn.Query<UnSyncedSurveySecondaryFieldValuesDTO>(SelectUnsyncedSurveySecondaryFieldValuesForAppCommand, appId);
                string lastItemKey = null;
                foreach (var row in secondaryFieldValueRows)
                {
                    var itemId = row.ItemId;
                    var itemTempId = row.ItemTempId;
                    var answerId = row.AnswerId;
                    var answerTempId = row.AnswerTempId;
                    var recordId = row.RecordId;
                    var recordTempId = row.RecordTempId;
                    var skinId = row.SkinId;

                    var answerKey = String.Format("{0},{1},{2},{3},{4}", skinId, recordId, recordTempId, answerId, answerTempId);
                    // A saved item is identified by its id. An item with no id yet (0) falls back
                    // to its temp id.
                    var itemKey = itemId == 0 ? itemTempId : itemId.ToString();
                    if (!secondaryValuesByAnswer.ContainsKey(answerKey)) { secondaryValuesByAnswer[answerKey] = new List<SurveySecondaryValueSet>(); }
                    // Grouping depends on row order: consecutive rows with the same item key go
                    // into one value set. Rows (item 5, field A), (item 5, field B), (item 7,
                    // field A) give the answer two sets: {A, B} for item 5 and {A} for item 7.
                    if (lastItemKey == itemKey)
                    { 
                        // Indexer assignment, unlike Add, lets a repeated field id overwrite the
                        // earlier value in the set.
                        secondaryValuesByAnswer[answerKey].Last().ValueDictionary[row.FieldId] = row.Value;
                    }
                    else
                    {
                        lastItemKey = itemKey;
                        secondaryValuesByAnswer[answerKey].Add(new SurveySecondaryValueSet() { Id = itemId, TempId = itemTempId, ValueDictionary = new Dictionary<string, string>() { { row.FieldId, row.Value } } });
                    }
                }

                var fieldRows = conn.Query<FieldDTO>(SelectSkinFieldsForAppCommand, appId);
                foreach (var row in fieldRows)
                {
                    var skinId = row.SkinId;
                    // A numeric flag column becomes true only when it is exactly 1. Items is a
                    // comma list, so "Red,Green" becomes two entries, and a null column stays
                    // null. Only these skin fields copy MSG; the secondary and module definitions
                    // below leave it unset.
                    var fieldInfo = new FieldInfo()
                    {
                        Id = row.Id,
                        Increment = row.Increment == 1,
                        IsScannable = row.IsScannable == 1,
                        Items = row.Items == null ? null : row.Items.Split(','),
                        Label = row.Label,
                        Required = row.Required == 1,
                        Retain = row.Retain == 1,
                        AllowDuplicates = row.AllowDuplicates == 1,
                        ReadOnly = row.ReadOnly == 1,
                        Type = (FieldType)row.Type,
                        MSG = row.MSG
                    };
                    if (fieldsBySkin.ContainsKey(skinId))
                    {
                        fieldsBySkin[skinId].Add(fieldInfo);
                    }
                    else
                    {
                        fieldsBySkin.Add(skinId, new List<FieldInfo>() { fieldInfo });
                    }
                }

                // Secondary field definitions per skin, attached as Survey.SecondaryFields when
                // the skin has any.
                var secondaryFieldRows = conn.Query<FieldDTO>(SelectSurveySecondaryFieldsForAppCommand, appId);
                foreach (var row in secondaryFieldRows)
                {
                    var skinId = row.SkinId;
                    var fieldInfo = new FieldInfo()
                    {
                        Id = row.Id,
                        Increment = row.Increment == 1,
                        IsScannable = row.IsScannable == 1,
                        Items = row.Items == null ? null : row.Items.Split(','),
                        Label = row.Label,
                        Required = row.Required == 1,
                        Retain = row.Retain == 1,
                        AllowDuplicates = row.AllowDuplicates == 1,
                        ReadOnly = row.ReadOnly == 1,
                        Type = (FieldType)row.Type
                    };
                    if (secondaryFieldsBySkin.ContainsKey(skinId))
                    {
                        secondaryFieldsBySkin[skinId].Add(fieldInfo);
                    }
                    else
                    {
                        secondaryFieldsBySkin.Add(skinId, new List<FieldInfo>() { fieldInfo });
                    }
                }

                // The results go into moduleFieldsBySkin, which becomes Survey.ModuleFields
                // further down.
                var moduleFieldRows = conn.Query<FieldDTO>(SelectSurveyModuleFieldsCommand, appId);
                foreach (var row in moduleFieldRows)
                {
                    var skinId = row.SkinId;
                    var fieldInfo = new FieldInfo()
                    {
                        Id = row.Id,
                        Increment = row.Increment == 1,
                        IsScannable = row.IsScannable == 1,
                        Items = row.Items == null ? null : row.Items.Split(','),
                        Label = row.Label,
                        Required = row.Required == 1,
                        Retain = row.Retain == 1,
                        AllowDuplicates = row.AllowDuplicates == 1,
                        ReadOnly = row.ReadOnly == 1,
                        Type = (FieldType)row.Type
                    };
                    if (moduleFieldsBySkin.ContainsKey(skinId))
                    {
                        moduleFieldsBySkin[skinId].Add(fieldInfo);
                    }
                    else
                    {
                        moduleFieldsBySkin.Add(skinId, new List<FieldInfo>() { fieldInfo });
                    }
                }

                // Each answer row names its skin, parent, record and, optionally, an answer. Rows
                // are joined to the lookups built above.
                var answerRows = conn.Query<UnSyncedSurveyAnswersDTO>(SelectUnsyncedSurveyAnswersForAppCommand, appId);

                Dictionary<int, Survey> surveysBySkin = new Dictionary<int, Survey>();
                Dictionary<string, SurveyParent> parentsByKey = new Dictionary<string, SurveyParent>();
                Dictionary<string, SurveyRecordPrimitives> recordsByRecordKey = new Dictionary<string, SurveyRecordPrimitives>();

                foreach (var row in answerRows)
                {
                    var skinId = row.SkinId;
                    // Each Survey is built once, from the first answer row for its skin, so the
                    // name, module, type and mapping on later rows for that skin are ignored. A
                    // skin with no field rows throws KeyNotFoundException, while missing module or
                    // secondary fields just leave those properties null. The Mapping column is
                    // read as a JSON object of string pairs.
                    if (!surveysBySkin.ContainsKey(skinId))
                    {
                        surveysBySkin.Add(skinId, new Survey()
                        {
                            Id = skinId,
                            Fields = fieldsBySkin[skinId],
                            ModuleFields = moduleFieldsBySkin.ContainsKey(skinId) ? moduleFieldsBySkin[skinId] : null,
                            ModuleId = row.SkinModuleId,
                            Name = row.SkinName,
                            SecondaryFields = secondaryFieldsBySkin.ContainsKey(skinId) ? secondaryFieldsBySkin[skinId] : null,
                            ShowSecondaryFields = row.ShowSecondaryFields == 1,
                            Type = (SkinType)row.SkinType,
                            Mapping = JsonConvert.DeserializeObject<Dictionary<string, string>>(row.Mapping)
                        });
                    }

                    var parentId = row.ParentId;
                    // Parents are cached by skin and parent id, so records under the same parent
                    // share one SurveyParent instance.
                    var parentKey = String.Format("{0},{1}", skinId, parentId);
                    if (!parentsByKey.ContainsKey(parentKey))
                    {
                        parentsByKey.Add(parentKey, new SurveyParent()
                        {
                            Id = parentId,
                            Name = row.ParentName
                        });
                    }

                    var recordId = row.RecordId;
                    var recordTempId = row.RecordTempId;
                    var recordEguid = row.eguid;
                    // Same three-part format as the module value keys, so ModuleFieldValues can be
                    // looked up with it below.
                    var recordKey = String.Format("{0},{1},{2}", skinId, recordId, recordTempId);
                    if (!recordsByRecordKey.ContainsKey(recordKey))
                    {
                        recordsByRecordKey.Add(recordKey, new SurveyRecordPrimitives()
                        {
                            Id = recordId,
                            Name = row.RecordName,
                            Eguid = recordEguid,
                            TempId = recordTempId
                        });
                    }

                    var answerId = row.AnswerId;
                    var answerTempId = row.AnswerTempId;
                    // Extends the record key to five parts to find this answer's field values and
                    // secondary value sets.
                    var answerKey = String.Format("{0},{1},{2}", recordKey, answerId, answerTempId);
                    SurveyAnswer surveyAnswer;
                    // An answer id of 0 with a null temp id marks a row that carries a record but
                    // no answer, and no SurveyAnswer is built for it.
                    if (answerId != 0 || answerTempId != null)
                    {
                        // DateTime.Parse throws FormatException on a date it cannot read, which
                        // ends the whole call. Missing field or secondary values become empty
                        // collections rather than null.
                        surveyAnswer = new SurveyAnswer()
                        {
                            AddDate = DateTime.Parse(row.AddDate),
                            AddedBy = row.AddedBy,
                            FieldData = valuesByAnswer.ContainsKey(answerKey) ? valuesByAnswer[answerKey] : new Dictionary<string, string>(),
                            Id = answerId,
                            LastUpdateDate = DateTime.Parse(row.LastUpdateDate),
                            LastUpdatedBy = row.LastupdatedBy,
                            Question = new SurveyQuestion()
                            {
                                Id = row.QuestionId
                            },
                            SecondaryFieldData = secondaryValuesByAnswer.ContainsKey(answerKey) ? secondaryValuesByAnswer[answerKey] : new List<SurveySecondaryValueSet>(),
                            TempId = answerTempId
                        };
                    }
                    else
                    {
                        surveyAnswer = null;
                    }

                    // The first row for a record starts its answer list, empty when that row has
                    // no answer. It also attaches the record's module values, or null if none were
                    // stored.
                    if (!recordsByKeys.ContainsKey(recordKey))
                    {
                        recordsByKeys.Add(recordKey, new Tuple<Survey, SurveyParent, SurveyRecordPrimitives, SurveyRecord>(
                        surveysBySkin[skinId],
                        parentsByKey[parentKey],
                        recordsByRecordKey[recordKey],
                        new SurveyRecord()
                        {
                            Answers = surveyAnswer == null ? new List<SurveyAnswer>() : new List<SurveyAnswer>() { surveyAnswer },
                            ModuleFieldValues = valuesByRecord.ContainsKey(recordKey) ? valuesByRecord[recordKey] : null
                        }));

                    }
                    else
                    {
                        // Later rows for the same record append to the list created by the first
                        // row.
                        recordsByKeys[recordKey].Item4.Answers.Add(surveyAnswer);
                    }
                }

                // The result follows the dictionary's enumeration, not any explicit sort.
                return recordsByKeys.Values.ToList();
            }
        }

        /// <summary>
        /// Returns how the skin's records are typed, together with the records stored under one
        /// parent for that skin.
        /// </summary>
        public async Task<Tuple<SurveyRecordType, IList<SurveyRecordPrimitives>>> GetSurveyRecordsAsync(int skinId, int parentId, CancellationToken cancellationToken)
        {
            using (var conn = await this.Database.Connect())
            {
                List<SurveyRecordPrimitives> records = new List<SurveyRecordPrimitives>();
                // Text is the fallback when the skin has no SurveyExtras row. When several rows
                // exist, the last one enumerated wins.
                SurveyRecordType recordType = SurveyRecordType.Text; 
 
                var extrasRows = conn.Table<SurveyExtras>().Where(p => p.SkinId == skinId);
                foreach (var extras in extrasRows)
                {
                    recordType = (SurveyRecordType)extras.RecordType;
                }
            
                // Arguments are passed in the order parentId, then skinId, which is the order the
                // command's parameters receive them.
                var results = conn.Query<SurveyRecordDTO>(SelectSurveyRecordsCommand, parentId, skinId);
                foreach (var row in results)
                {
                    // Each row becomes a primitives object carrying both the stored id and the
                    // temp id, so records not yet given an id can still be told apart.
                    records.Add(new SurveyRecordPrimitives()
                    {
                        Id = row.Id,
                        Name = row.Name,
                        TempId = row.TempId,
                        Eguid = row.eguid
                    });
                }
                return new Tuple<SurveyRecordType, IList<SurveyRecordPrimitives>>(recordType, records);
            }
        }
    }
}
