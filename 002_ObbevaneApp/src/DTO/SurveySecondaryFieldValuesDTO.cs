using System;
using System.Xml.XPath;
using Obbevan.eApp.Entities;
using Obbevan.eApp.Services;

namespace Obbevan.eApp.DTO
{
    /// <summary>
    /// One value of a secondary field (the extra language answers of a survey), keyed by item,
    /// answer and record; each key has a temporary form for rows created offline.
    /// </summary>
    public class SurveySecondaryFieldValuesDTO
    {
        /// <summary>
        /// ID of this item
        /// </summary>
        public int ItemId { get; set; }

        /// <summary>
        /// Temporary ID of this item if this was created offline
        /// </summary>
        public string ItemTempId { get; set; }

        /// <summary>
        /// ID of this answer
        /// </summary>
        public int AnswerId { get; set; }

        /// <summary>
        /// Temporary ID of the of this answer if this was created offline
        /// </summary>
        public string AnswerTempId { get; set; }

        /// <summary>
        /// ID of the record which this item belong to
        /// </summary>
        public int RecordId { get; set; }

        /// <summary>
        /// Temporary ID of the record which this item belong to if this was created offline
        /// </summary>
        public string RecordTempId { get; set; }

        /// <summary>
        /// The skin id of this item
        /// </summary>
        public int SkinId { get; set; }

        /// <summary>
        /// SystemId of the field in this item
        /// </summary>
        public string FieldId { get; set; }

        /// <summary>
        /// Value of this item
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Index of this item if this is a multiselect list
        /// </summary>
        public int Index { get; set; }
    }
}
