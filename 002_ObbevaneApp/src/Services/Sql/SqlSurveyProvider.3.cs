using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Obbevan.eApp.DTO;
using Obbevan.eApp.Entities;
using Obbevan.eApp.Services;
using Obbevan.eApp.Services.Sql.Commands;
using Obbevan.eApp.Models;

namespace Obbevan.eApp.Services.Sql
{
    /// <summary>
    /// Class response for handling the communication with the cross-platform SQLite database api to save and retrieve Survey specific information.
    /// </summary>
    public partial class SqlSurveyProvider : SqlSkinProvider, ISurveyProvider
    {
        /// <summary>
        /// Get all questions for a skin
        /// </summary>
        /// <param name="skinId">Skin Id</param>
        /// <returns>List of Objects with Parent and Children</returns>
        public async Task<IList<SurveyParent>> GetSurveyParentsAsync(int skinId)
        {
            using (var conn = await Database.Connect())
            {
                // Get ParentQuestions
                IList<SurveyParent> parents = new List<SurveyParent>();
                // Parents come back sorted by OrderIndex, and the list is empty when the skin has
                // none. The rows are copied into a list inside the using block, so nothing is read
                // after the connection is disposed.
                foreach (var item in conn.Table<SurveyParents>().Where(p => p.SkinId == skinId).OrderBy(o => o.OrderIndex))
                    parents.Add(new SurveyParent() { Id = item.Id, Name = item.Name });
        
                return parents;
            }
        }

        /// <summary>
        /// Return all sub-questions for a parent
        /// </summary>
        /// <param name="skinId">ski Id</param>
        /// <param name="parentId">Parent Id</param>
        /// <returns>List of Objects with all sub-questions per parent</returns>
        public async Task<IList<SurveyQuestion>> GetSurveyQuestionsForParentIdAsync(int skinId, int parentId)
        {
            using (var conn = await Database.Connect())
            {
                IList <SurveyQuestion> childrenQuestions = new List<SurveyQuestion>();
                // The arguments are bound by position, so skinId must stay first and parentId
                // second to match the order of the placeholders in the command.
                foreach (var item in conn.Query<SurveyQuestionParentDTO>(SelectSurveyQuestionsForParentCommand, skinId, parentId))
                    childrenQuestions.Add(new SurveyQuestion() { Category = item.Category, Id = item.Id, Order = item.Order, Question = item.Question, AdditionalQuestions = item.AdditionalQuestion, Type = item.Type });

                return childrenQuestions;
            }
        }

        /// <summary>
        /// Gets a list of the survey records associated with the appId
        /// </summary>
        /// <param name="appId">Application Id</param>
        /// <returns>List of survey records</returns>
        public async Task<IList<System.Tuple<Survey, SurveyParent, SurveyRecordPrimitives, SurveyRecord>>> Select(int appId)
        {
            using (var conn = await Database.Connect())
            {
                // The @appid placeholder is replaced with the id's text instead of being bound as
                // a parameter. Because appId is an int, only digits (and possibly a minus sign)
                // are inserted.
                var command = SelectSurveyRecordsAppIdCommand.Replace("@appid", appId.ToString());
                List<System.Tuple<Survey, SurveyParent, SurveyRecordPrimitives, SurveyRecord>> list = new List<System.Tuple<Survey, SurveyParent, SurveyRecordPrimitives, SurveyRecord>>();
                // The ORDER BY is appended to the command text, so the command must end where an
                // ORDER BY may follow and must alias a table with OrderIndex as T5. Rows are
                // dynamic, so each member read below must match a column alias exactly, or it
                // fails at runtime.
                foreach( var item in conn.Query<dynamic>(command + " ORDER BY T5.'OrderIndex'"))
                {
                    Debug.WriteLine(item.LifeName + " : " + item.Value + " : " + item.FederalIssue + " : " + item.EstimatedMaximumImpact + " : " + item.SurveyId);
                    // Every row builds fresh objects, so a parent shared by several answers
                    // appears as separate instances with equal Ids.
                    SurveyParent parent = new SurveyParent();
                    parent.Id = item.SurveyParentId;
                    parent.Name = item.ParentName;

                    Survey survey = new Survey();
                    survey.Category = item.Category;
                    survey.Id = item.SurveyId;
                    survey.Order = item.Order;
                    survey.Question = item.Question;
                    survey.Type = item.Type;
                    survey.AdditionalQuestions = item.AdditionalQuestion;

                    SurveyRecordPrimitives primitives = new SurveyRecordPrimitives();
                    primitives.AppId = item.AppId;
                    primitives.SurveyId = item.SurveyId;
                    primitives.SurveyRecordId = item.SurveyRecordId;
                    primitives.SurveyRecordPrimitiveId = item.SurveyRecordPrimitiveId;

                    SurveyRecord record = new SurveyRecord();
                    record.AdditionalAnswer = item.AdditionalAnswer;
                    record.FederalIssue = item.FederalIssue;
                    record.EstimatedMaximumImpact = item.EstimatedMaximumImpact;
                    record.LifeId = item.LifeId;
                    record.Value = item.Value;

                    // The tuple order (survey, parent, primitives, record) must match the declared
                    // return type that callers unpack.
                    list.Add(new System.Tuple<Survey, SurveyParent, SurveyRecordPrimitives, SurveyRecord>(survey, parent, primitives, record));
                }
                return list;
            }
        }
    }
}
