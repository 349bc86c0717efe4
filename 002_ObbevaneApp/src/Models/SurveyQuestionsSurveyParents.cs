/*
 * A link row pairing a question with a parent within one skin, without key attributes.
 */
using Obbevan.eApp.Entities;
using SQLite;

namespace Obbevan.eApp.Models
{
    public class SurveyQuestionsSurveyParents
    {
        public int QuestionId { get; set; }
        public int ParentId { get; set; }
        public int SkinId { get; set; }
    }
}
