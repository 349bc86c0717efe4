using System;
using Obbevan.eApp.Entities;
using SQLite;

namespace Obbevan.eApp.Models
{
    /// <summary>
    /// Items link to answers and records either by server id or by temp guid, whichever is set.
    /// </summary>
    public class SurveySecondaryFieldValues //A pairing of values to fields for Secondary Fields for a particular record
	{
        /// <summary>
        /// Null for an item not yet saved on the server; ItemTempId identifies it until then.
        /// </summary>
        [PrimaryKey]
        public int? ItemId { get; set; }
        public string ItemTempId { get; set; } //temp guid for item
        public int? AnswerId { get; set; }
        public string AnswerTempId { get; set; } //temp guid for answer
        /// <summary>
        /// Need when item is added to a record
        /// </summary>
        public int? RecordId { get; set; }
        /// <summary>
        /// Need when item is added to a record
        /// </summary>
        public string RecordTempId { get; set; }
        /// <summary>
        /// The fieldId is a link back to the secondaryField Field
        /// </summary>
        public string FieldId { get; set; }
        /// <summary>
        /// SkinId is part of the key, so the same ItemId can appear under different skins.
        /// </summary>
        [PrimaryKey]
        public int SkinId { get; set; }
		public string Value { get; set; } //-1 will indicate that it hasn't been saved and should be synced with the MNWS
        //needed to account for adding/deletion of records and associate answers back to the records; this is simply the i-value of foreach(.Value), index for finding values per record later
        public int Index { get; set; }
	}
}
