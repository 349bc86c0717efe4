using System.Collections.Generic;
using System.Threading;
using System.Linq;
using System.Threading.Tasks;
using Obbevan.eApp.DTO;
using Obbevan.eApp.Entities;
using Obbevan.eApp.Services;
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
        public async Task<IList<SurveyParent>> GetSurveyParentsAsync(int skinId, CancellationToken cancellationToken)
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
        public async Task<IList<SurveyQuestion>> GetSurveyQuestionsAsync(int skinId, int parentId, CancellationToken cancellationToken)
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
    }
}
