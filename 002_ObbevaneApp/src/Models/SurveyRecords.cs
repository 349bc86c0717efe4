/*
 * A stored record for each skin. The nullable Id is paired with TempId, matching the
 * RecordId/RecordTempId pairs in other survey rows, and Synced is an integer.
 */
using Obbevan.eApp.Entities;
using SQLite;

namespace Obbevan.eApp.Models
{
    public class SurveyRecords
    {
        [PrimaryKey]
        public int? Id { get; set; }
        public string TempId { get; set; }
        public string eguid { get; set; }
        public int ParentId { get; set; }
        [PrimaryKey]
        public int SkinId { get; set; }
        public string Name { get; set; }
        public string XMLDocRelated { get; set; }
        public int OrderIndex { get; set; }
        public int Synced { get; set; }
    }
}
