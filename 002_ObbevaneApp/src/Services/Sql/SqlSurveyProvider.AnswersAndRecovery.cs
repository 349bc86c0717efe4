using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Xml.Linq;

using Obbevan;
using Obbevan.eApp;
using Obbevan.eApp.DTO;
using Obbevan.eApp.Entities;
using Obbevan.eApp.Services;
using Obbevan.eApp.Services.Sql;
using Obbevan.eApp.Models;
using Obbevan.eApp.Extensions;
using SQLite;

namespace Obbevan.eApp.Services.Sql {
    /// <summary>
    /// Represents the SQLite specific provider for the survey skins.
    /// </summary>
    public partial class SqlSurveyProvider : SqlSkinProvider, ISurveyProvider, ISkinProvider, ISkinService, ISurveyService {

        /// <summary>
        /// Saves the state of the survey records to the recovery store.
        /// </summary>
        /// <returns>An awaitable.</returns>
        /// <param name="recoveryInfo">The recovery information of the skin being saved.</param>
        /// <param name="records">The dictionary of records as observed in the presender for backup.</param>
        public async Task BackupSurveyRecordsAsync(IDictionary<SurveyRecordPrimitives, SurveyRecord> records, SkinRecoveryInfo recoveryInfo) {
            using (var connection = await this.Database.Connect()) {
                // The write lock serializes writers on the shared database. InsertOrReplace
                // overwrites any existing recovery row with the same primary key instead of adding
                // a second one.
                lock (this.Database.WriteLock) {
                    // The dictionary is keyed by SurveyRecordPrimitives, an object rather than a
                    // string. DictionaryAsArrayResolver writes it as an array of entries so the
                    // keys can round-trip. GetUnsavedSurveyRecordsAsync must read it back with the same
                    // resolver.
                    var jsonSettings = new JsonSerializerSettings { ContractResolver = new DictionaryAsArrayResolver() };
                    connection.InsertOrReplace(new Recovery {
                        AppId = recoveryInfo.AppId,
                        SkinId = recoveryInfo.SkinId,
                        SelectedId = recoveryInfo.SelectedId,
                        SkinAction = (Int32)recoveryInfo.Action,
                        IsReportRecord = Convert.ToByte(recoveryInfo.IsReportRecord),
                        Data = JsonConvert.SerializeObject(records, jsonSettings)
                    });
                }
            }
        }

        /// <summary>
        /// Gets the record based on the specified record primitives.
        /// </summary>
        /// <returns>The record containing all of the requested information.</returns>
        /// <param name="recordPrimitives">The record primitives to use to retrieve the record.</param>
        /// <param name="skinId">The skinId of the skin to retrieve records for.</param>
        public async Task<SurveyRecord> GetSurveyAnswersAsync(Int32 skinId, SurveyRecordPrimitives recordPrimitives, CancellationToken cancellationToken) {
            using (var connection = await this.Database.Connect()) {
                var answersData = new List<SurveyAnswer>();
                var fieldData = new Dictionary<string, IDictionary<string, string>>();
                var secondaryFieldData = new Dictionary<string, IList<SurveySecondaryValueSet>>();
                String answerId;
                String itemId;
                String currentId;

                // fill out question-field data first
                foreach (var sfv in connection.Query<SurveyFieldValuesDTO>(SelectSurveyFieldValuesCommand, recordPrimitives.Id, recordPrimitives.TempId, skinId)) {
                    // An id of 0 means the row has no permanent id yet, so the temp id serves as
                    // the key. Rows with either kind of id share one string-keyed lookup, and the
                    // answer loop builds the same key to find them.
                    answerId = sfv.AnswerId == 0 ? sfv.AnswerTempId : sfv.AnswerId.ToString();
                    if (fieldData.ContainsKey(answerId)) {
                        var fieldId = sfv.FieldId;
                        var value = sfv.Value;
                        // When a field id repeats for the same answer, the first value is kept and
                        // later ones are ignored.
                        if (!fieldData[answerId].ContainsKey(fieldId)) {
                            fieldData[answerId].Add(fieldId, value);
                        }
                    }
                    else {
                        fieldData.Add(answerId, new Dictionary<string, string> { { sfv.FieldId, sfv.Value } });
                    }
                }

                // fill out question-field - secondary
                var secondaryFields = connection.Query<SurveySecondaryFieldValuesDTO>(SelectSurveySecondaryFieldValuesCommand, recordPrimitives.Id, recordPrimitives.TempId, skinId);
                currentId = null;
                foreach (var sfv in secondaryFields) {
                    itemId = sfv.ItemId == 0 ? sfv.ItemTempId : sfv.ItemId.ToString();
                    answerId = sfv.AnswerId == 0 ? sfv.AnswerTempId : sfv.AnswerId.ToString();

                    if (!secondaryFieldData.ContainsKey(answerId)) {
                        secondaryFieldData[answerId] = new List<SurveySecondaryValueSet>();
                    }

                    // Secondary values are grouped by consecutive item id, so this relies on the
                    // query returning rows for one item together. If the same item reappears after
                    // another item, it starts a new value set. Within a set, a repeated field id
                    // overwrites the earlier value, so the last one wins.
                    if (currentId == itemId) {
                        secondaryFieldData[answerId].Last().ValueDictionary[sfv.FieldId] = sfv.Value;
                    }
                    else {
                        currentId = itemId;
                        secondaryFieldData[answerId].Add(new SurveySecondaryValueSet { Id = sfv.ItemId, TempId = sfv.ItemTempId, ValueDictionary = new Dictionary<string, string> { { sfv.FieldId, sfv.Value } } });
                    }
                }

                // fill out question
                foreach (var ans in connection.Table<SurveyAnswers>().Where(p => (p.RecordId == recordPrimitives.Id || p.RecordId == null && recordPrimitives.Id == 0) && p.RecordTempId == recordPrimitives.TempId && p.SkinId == skinId)) {
                    var ansId = ans.Id;
                    var tempId = ans.TempId;
                    answerId = ansId.GetValueOrDefault() == 0 ? tempId : ansId.ToString();
                    var questionId = ans.QuestionId;

                    answersData.Add(new SurveyAnswer {
                        AddDate = DateTime.Parse(ans.AddDate),
                        AddedBy = ans.AddedBy.GetValueOrDefault(0),
                        FieldData = !fieldData.ContainsKey(answerId) ? new Dictionary<string, string>() : fieldData[answerId],
                        Id = ansId.GetValueOrDefault(),
                        LastUpdateDate = DateTime.Parse(ans.LastUpdateDate),
                        LastUpdatedBy = ans.LastUpdatedBy.GetValueOrDefault(0),
                        OriginalQuestionId = questionId,
                        ParentId = ans.ParentId,
                        Question = new SurveyQuestion {
                            Category = ans.Category,
                            Id = ansId.GetValueOrDefault() == 0 ? questionId : ansId.GetValueOrDefault(),
                            Order = ans.Order,
                            Question = ans.Question,
                            AdditionalQuestions = ans.AdditionalQuestion,
                            Type = ans.Type
                        },
                        SecondaryFieldData = !secondaryFieldData.ContainsKey(answerId) ? new List<SurveySecondaryValueSet>() : secondaryFieldData[answerId],
                        TempId = tempId
                    });
                }

                // fill out module fields
                var moduleFieldValues = new Dictionary<String, String>();
                foreach (var moduleField in connection.Query<SurveyModuleFieldValues>(SelectSurveyModuleFieldValuesCommand, recordPrimitives.Id, recordPrimitives.TempId, skinId)) {
                    // Add throws on a duplicate FieldId, so the query must return each module
                    // field at most once.
                    moduleFieldValues.Add(moduleField.FieldId, moduleField.Value);
                }

                // fill out modules - related documents
                XElement modules = null;
                // The record's row is matched as SaveSurveyAnswersAsync matches it: by a nonzero Id
                // or by its TempId, within the skin. When none match, modules stays null and both
                // related-document properties are null.
                foreach (var row in connection.Table<SurveyRecords>().Where(p => ((p.Id != 0 && p.Id == recordPrimitives.Id) || (p.TempId != null && p.TempId == recordPrimitives.TempId)) && p.SkinId == skinId)) {
                    // A record saved without related documents has a null XMLDocRelated and keeps
                    // none; other text must be well-formed XML.
                    modules = row.XMLDocRelated == null ? null : XElement.Parse(row.XMLDocRelated);
                }

                // create the record to return
                var record = new SurveyRecord {
                    Answers = answersData,
                    ModuleFieldValues = moduleFieldValues,
                    RelatedDocuments = new RelatedDocuments {
                        DocumentModules = modules != null ? modules.Elements().Select(DocumentModule.From).ToList() : null,
                        XMLDocModules = modules != null ? modules.ToString() : null
                    }
                };

                return record;
            }
        }

        /// <summary>
        /// Gets the collection of known recovered records.
        /// </summary>
        /// <returns>The recovered records, or <c>null</c> if none were stored.</returns>
        /// <param name="appId">The application identifier to retrieve recovery records for.</param>
        /// <param name="skinId">The skin identifier to retrieve records for.</param>
        public async Task<IDictionary<SurveyRecordPrimitives, SurveyRecord>> GetUnsavedSurveyRecordsAsync(Int32 skinId, Int32 appId) {
            using (var connection = await this.Database.Connect()) {
                var jsonSettings = new JsonSerializerSettings { ContractResolver = new DictionaryAsArrayResolver() };
                foreach (var recovery in connection.Table<Recovery>().Where(p => p.AppId == appId && p.SkinId == skinId)) {
                    // Only the first matching recovery row is returned. The loop never continues
                    // past it, and when no row matches, the method falls through to return null.
                    return JsonConvert.DeserializeObject<Dictionary<SurveyRecordPrimitives, SurveyRecord>>(recovery.Data, jsonSettings);
                }
                return null;
            }
        }
    }
}
