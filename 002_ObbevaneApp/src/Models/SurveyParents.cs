/*
 * A stored parent entry for each skin: id, name and display order index.
 */
using Obbevan.eApp.Entities;
using SQLite;

namespace Obbevan.eApp.Models
{
    public class SurveyParents
    {
        [PrimaryKey]
        public int Id { get; set; }
        [PrimaryKey]
        public int SkinId { get; set; }
        public string Name { get; set; }
        public int OrderIndex { get; set; }
    }
}
