/*
 * Writes survey parents, questions with their parent links, and records into SQLite for one skin.
 * Each method opens a connection, holds the shared write lock so other writers wait, and wraps its
 * inserts in one transaction that the finally block commits. Rows go in through InsertOrReplace,
 * so a row whose key already exists is replaced. Parents skip a failing row and carry on, while
 * questions and records roll back and rethrow on the first failure.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

using SQLite;

using Obbevan.eApp.Entities;
using Obbevan.eApp.Models;

namespace Obbevan.eApp.Services.Sql
{
    public partial class SqlSurveyProvider : SqlSkinProvider, ISurveyProvider
    {
        /// <summary>
        /// Parents are stored in list order, with OrderIndex taken from i. With no failures, s and
        /// i advance together, so three parents get indexes 0, 1 and 2. The for loop ends with i
        /// equal to the count, which also ends the while.
        /// </summary>
        public async Task SaveSurveyParentsAsync(IList<SurveyParent> parents, int skinId)
        {
            using (var database = await this.Database.Connect())
            {
                // The lock is taken only after the await, and nothing inside it awaits, because C#
                // does not allow await inside a lock block.
                lock (this.Database.WriteLock)
                {
                    var parentsCount = parents.Count;
                    var i = 0;
                    database.BeginTransaction();

                    try
                    {
                        while (i < parentsCount)
                        {
                            for (var s = i; s < parentsCount; s++)
                            {
                                var parent = parents[i];

                                try
                                {
                                    database.InsertOrReplace(new SurveyParents
                                    {
                                        Id = parent.Id,
                                        SkinId = skinId,
                                        Name = parent.Name.Replace("'", "''"),
                                        OrderIndex = i++
                                    });
                                }
                                catch (Exception)
                                {
                                    // This uses s rather than i because i may or may not have been
                                    // incremented, depending on whether the initializer threw
                                    // before or after OrderIndex. Either way, the next pass reads
                                    // the parent after the failing one, and its index is left
                                    // unused. For example, a failure at the second of three
                                    // parents gives indexes 0 and 2.
                                    i = s + 1;
                                }
                            }
                        }
                    }
                    finally
                    {
                        // This commits whichever parents went in. Skipped parents are simply
                        // absent, since no exception leaves the loop.
                        database.Commit();
                    }
                }
            }
        }

        public async Task SaveSurveyQuestionsAsync(IList<SurveyQuestion> questions, int skinId, int parentId, int recordId)
        {
            using (var database = await this.Database.Connect())
            {
                lock (this.Database.WriteLock)
                {
                    database.BeginTransaction();
                    try
                    {
                        // The first failing question ends the loop, rolls back the questions
                        // written before it and goes to the caller.
                        try
                        {
                            // Every question needs two writes: its own row and a link row. A
                            // failure in either one stops the whole batch.
                            foreach (var question in questions)
                            {
                                database.InsertOrReplace(new SurveyQuestions
                                {
                                    Id = question.Id,
                                    SkinId = skinId,
                                    Question = question.Question,
                                    AdditionalQuestion = question.AdditionalQuestions,
                                    Category = question.Category,
                                    Type = question.Type,
                                    Order = question.Order
                                });
                                // This ties the question to parentId under the same skin, so it
                                // can be found by parent.
                                database.InsertOrReplace(new SurveyQuestionsSurveyParents()
                                {
                                    QuestionId = question.Id,
                                    ParentId = parentId,
                                    SkinId = skinId
                                });
                            }
                        }
                        catch (Exception)
                        {
                            database.Rollback();
                            throw;
                        }
                    }
                    finally
                    {
                        // After a rollback no transaction is left, and this commit does nothing.
                        database.Commit();
                    }
                }
            }
        }

        public async Task SaveSurveyRecordsAsync(IList<SurveyRecordPrimitives> records, Survey survey, int parentId, bool synced)
        {
            using (var database = await this.Database.Connect())
            {
                lock (this.Database.WriteLock)
                {
                    database.BeginTransaction();
                    try
                    {
                        // As with questions, a failure rolls back the records written before it
                        // and goes to the caller.
                        try
                        {
                            // OrderIndex follows list position from 0 and ignores any order on the
                            // incoming records.
                            var index = 0;
                            foreach (var record in records)
                            {
                                // An Id of 0 is written as null, and any other Id is kept. SkinId
                                // comes from survey.Id. Synced stores the flag as 1 for true or 0
                                // for false.
                                database.InsertOrReplace(new SurveyRecords()
                                {
                                    Id = record.Id == 0 ? (int?)null : record.Id,
                                    TempId = record.TempId,
                                    ParentId = parentId,
                                    SkinId = survey.Id,
                                    Name = record.Name,
                                    OrderIndex = index++,
                                    Synced = Convert.ToByte(synced)
                                });
                            }
                        }
                        catch (Exception)
                        {
                            // Rolling back here discards every record already written in this call
                            // before the exception goes to the caller.
                            database.Rollback();
                            throw;
                        }
                    }
                    finally
                    {
                        database.Commit();
                    }
                }
            }
        }
    }
}
