/*
 * Decides whether a stored survey record may be written and, if so, saves its answers, field
 * values, secondary field values and module field values to the local database in one transaction.
 * The save first calls the sync check; a record row that exists with Synced other than 1 makes the
 * save return without writing or throwing. All writes run under the database's shared write lock
 * inside a single transaction, so a failure that reaches the outer catch undoes the whole save. Id
 * values of zero are stored as null, and the temporary ids are written beside them, so rows can be
 * matched by either.
 */
using Newtonsoft.Json;
using Obbevan.eApp.DTO;
using Obbevan.eApp.Entities;
using Obbevan.eApp.Models;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Obbevan.eApp.Services.Sql
{
    public partial class SqlSurveyProvider : SqlSkinProvider, ISurveyProvider
    {
        /// <summary>
        /// Gets a value indicating if a survey records has been synched.
        /// </summary>
        /// <returns>Boolean indicating sync state</returns>
        public async Task<bool> IsSurveyRecordSynched(int recordId, int skinId, CancellationToken cancellationToken)
        {
            using (var connection = await this.Database.Connect())
            {
                // The two ? placeholders take recordId and skinId in order; only the first
                // matching row is used.
                var r = connection.Query<SurveyRecords>("Select * from SurveyRecords where Id = ? and SkinId = ?", recordId, skinId).FirstOrDefault();

                if (r == null)
                {
                    // A record that is not in the database counts as synced, so new records pass
                    // the check in SaveSurveyAnswersAsync and get written.
                    return true;
                }

                // Only the exact value 1 counts as synced; 0 or any other byte makes the save skip
                // this record.
                return r.Synced == 1;
            }
        }

        /// <summary>
        /// Writes a survey record with its answers and values to the database
        /// </summary>
        public async Task SaveSurveyAnswersAsync(SurveyRecord surveyRecord, int skinId, SurveyRecordPrimitives record, bool synced)
        {
            // No cancellation is passed, so this lookup cannot be cancelled from here.
            if (await this.IsSurveyRecordSynched(record.Id, skinId, default(CancellationToken)))
            {
                // The connection opens before the lock is taken, so callers wait on the lock while
                // holding an open connection.
                using (var connection = await this.Database.Connect())
                {
                    lock (this.Database.WriteLock)
                    {
                        // A missing or empty guid is replaced here, so the record row updated
                        // below always gets a non-empty eguid.
                        if(record.Eguid == null || record.Eguid == "")
                        {
                            record.Eguid = Guid.NewGuid().ToString();
                        }
                        // The transaction starts while the write lock is held. An exception that
                        // reaches the outer catch rolls back every row written and goes to the caller.
                        connection.BeginTransaction();

                        try
                        {
                            // The row matches by a non-zero Id or a non-null TempId, within the
                            // same skin. For example, Id 0 and TempId "t1" fail the Id test, since
                            // p.Id must be non-zero and equal to 0, and so match on TempId alone.
                            var recordInDb = connection.Table<SurveyRecords>().FirstOrDefault(p =>
                                    ((p.Id != 0 && p.Id == record.Id) ||
                                     (p.TempId != null && p.TempId == record.TempId))
                                     && p.SkinId == skinId);

                            // When no record row is found, none is created; the answers and values
                            // below are still written.
                            if (recordInDb != null)
                            {
                                try
                                {
                                    recordInDb.eguid = record.Eguid;
                                    if (surveyRecord.RelatedDocuments != null)
                                        recordInDb.XMLDocRelated = surveyRecord.RelatedDocuments.XMLDocModules;
                                    else
                                        recordInDb.XMLDocRelated = null;
                                    // Convert.ToByte gives 1 for true and 0 for false, which is
                                    // the value IsSurveyRecordSynched tests against 1.
                                    recordInDb.Synced = Convert.ToByte(synced);
                                    try { connection.InsertOrReplace(recordInDb); }
                                    catch (Exception) { }
                                }
                                catch (Exception) { }
                            }

                            // A failing answer insert is passed over, and that answer's field
                            // values are still processed.
                            foreach (var answer in surveyRecord.Answers)
                            {
                                try
                                {
                                    // Dates use the "O" round-trip format, so they keep their full
                                    // precision and offset as text.
                                    connection.InsertOrReplace(new SurveyAnswers
                                    {
                                        Id = (answer.Id != 0) ? answer.Id : (int?)null,
                                        TempId = answer.TempId,
                                        QuestionId = answer.OriginalQuestionId,
                                        RecordId = (record.Id != 0) ? record.Id : (int?)null,
                                        RecordTempId = record.TempId,
                                        ParentId = answer.ParentId,
                                        SkinId = skinId,
                                        AddedBy = (answer.AddedBy != 0) ? answer.AddedBy : (int?)null,
                                        AddDate = answer.AddDate.ToString("O"),
                                        LastUpdatedBy = (answer.LastUpdatedBy != 0) ? answer.LastUpdatedBy : (int?)null,
                                        LastUpdateDate = answer.LastUpdateDate.ToString("O"),
                                        Question = answer.Question.Question,
                                        AdditionalQuestion = answer.Question.AdditionalQuestions,
                                        Category = answer.Question.Category,
                                        Type = answer.Question.Type,
                                        Order = answer.Question.Order,
                                        Synced = Convert.ToByte(synced)
                                    });
                                }
                                catch (Exception) { }

                                foreach (var item in answer.FieldData)
                                {
                                    try
                                    {
                                        //delete any existing values for this field
                                        foreach(var x in connection.Table<SurveyFieldValues>().Where(p => 
                                        (p.AnswerId == answer.Id || p.AnswerId == null) && p.AnswerTempId == answer.TempId && 
                                        (p.RecordId == record.Id || p.RecordId == null) && p.RecordTempId == record.TempId && 
                                        p.FieldId == item.Key && p.SkinId == skinId))
                                        {
                                            try
                                            { 
                                                // The delete is keyed on the found row's own column
                                                // values, so it removes that exact row, including
                                                // one whose ids are still null.
                                                connection.Execute(DeleteSurveyFieldValueCommand, x.AnswerId, x.AnswerTempId, x.RecordId, x.RecordTempId, x.FieldId, x.SkinId);
                                            }
                                            catch (Exception) { }
                                        }


                                        //insert field values in command
                                        connection.Insert(new SurveyFieldValues
                                        {
                                            AnswerId = (answer.Id != 0) ? answer.Id : (int?)null,
                                            AnswerTempId = answer.TempId,
                                            RecordId = (record.Id != 0) ? record.Id : (int?)null,
                                            RecordTempId = record.TempId,
                                            FieldId = item.Key,
                                            SkinId = skinId,
                                            Value = item.Value
                                        });
                                    }
                                    catch(Exception)
                                    {
                                    }
                                }

                                // When SecondaryFieldData is null, existing secondary rows for
                                // this answer are left untouched.
                                if(answer.SecondaryFieldData != null)
                                {
                                    //delete any extra records just in case
                                    connection.Table<SurveySecondaryFieldValues>().Count();
                                    // Each row the query returns is deleted on its own, and a row
                                    // that fails to delete stays. Unlike the inserts, answer.Id
                                    // and record.Id are passed here as they are, even when zero.
                                    foreach (var item in connection.Query<SurveySecondaryFieldValuesDTO>(DeleteRedundantSurveySecondaryValuesCommand, answer.Id, answer.TempId, record.Id, record.TempId, skinId))
                                    {
                                        try
                                        {
                                            connection.Delete(item);
                                        }
                                        catch(Exception)
                                        {
                                        }
                                    }

                                    // The counter is not reset per set, so Index runs across the
                                    // whole answer. Sets with two and three values get indices 0–1
                                    // and 2–4.
                                    int countItems = 0;
                                    foreach(var set in answer.SecondaryFieldData)
                                    {
                                        foreach(var add in set.ValueDictionary)
                                        {
                                            try
                                            {
                                                // A failed insert still advances countItems, because
                                                // the increment runs while the object is built,
                                                // before the insert is attempted. That leaves a gap
                                                // in Index.
                                                connection.InsertOrReplace(new SurveySecondaryFieldValues
                                                    { 
                                                       ItemId = (set.Id != 0) ? set.Id : (int?)null,
                                                       ItemTempId = set.TempId,
                                                       AnswerId = (answer.Id != 0) ? answer.Id : (int?)null,
                                                       AnswerTempId = answer.TempId, 
                                                       RecordId = (record.Id != 0) ? record.Id : (int?)null, 
                                                       RecordTempId = record.TempId, 
                                                       FieldId = add.Key, 
                                                       SkinId = skinId, 
                                                       Value = add.Value,
                                                       Index = countItems++
                                                    });
                                            }
                                            catch(Exception) { }
                                        }
                                    }
                                }
                            }

                            // A null ModuleFieldValues skips this step, and the transaction still
                            // commits.
                            if (surveyRecord.ModuleFieldValues != null)
                            {
                                foreach (var item in surveyRecord.ModuleFieldValues)
                                {
                                    // This insert has no try of its own, unlike the answer
                                    // inserts. A failure here rolls back the whole write.
                                    connection.InsertOrReplace(new SurveyModuleFieldValues
                                    {
                                        FieldId = item.Key,
                                        RecordId = (record.Id != 0) ? record.Id : (int?)null,
                                        RecordTempId = record.TempId,
                                        SkinId = skinId,
                                        Value = item.Value
                                    });
                                }
                            }

                            // Commit comes only after every loop, so no row becomes visible unless
                            // the whole save reaches this point.
                            connection.Commit();
                        }
                        catch (Exception)
                        {
                            // The rollback runs while the write lock is still held, and the bare
                            // throw passes the original exception and stack trace to the caller.
                            connection.Rollback();
                            throw;
                        }
                    }
                }
            }
        }
    }
}
