using Obbevan.eApp.Entities;
using SQLite;

namespace Obbevan.eApp.Models
{
    /// <summary>
    /// Value of a field for an answer or a record, keyed by answer, record, field and skin.
    /// </summary>
    public class SurveyFieldValues
    {
        /// <summary>
        /// Null until the answer has a server id; AnswerTempId identifies it before that.
        /// </summary>
        [PrimaryKey]
        public int? AnswerId { get; set; }
        public string AnswerTempId { get; set; } //can only be null when RecordId is not null
        [PrimaryKey]
        public int? RecordId { get; set; }
        public string RecordTempId { get; set; } //can only be null when AnswerId is not null
        [PrimaryKey]
        public string FieldId { get; set; }
        [PrimaryKey]
        public int SkinId { get; set; }
        public string Value { get; set; }        
    }
}
