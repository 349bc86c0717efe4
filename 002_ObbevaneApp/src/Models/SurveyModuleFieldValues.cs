using Obbevan.eApp.Entities;
using SQLite;

namespace Obbevan.eApp.Models
{
    /// <summary>
    /// Value of a module field for one record within a skin.
    /// </summary>
    public class SurveyModuleFieldValues
    {
        [PrimaryKey]
        public string FieldId { get; set; }
        [PrimaryKey]
        public int? RecordId { get; set; }
        public string RecordTempId { get; set; } //can only be null when RecordId is not null
        [PrimaryKey]
        public int SkinId { get; set; }
        public string Value { get; set; }        
    }
}
