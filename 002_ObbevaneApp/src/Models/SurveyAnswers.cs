/*
 * An answer row stored with sqlite-net, linked to its question, parent, record and skin. Each id
 * is nullable and paired with a temporary string id, dates are strings, and Synced is an integer.
 */
using System;
using SQLite;

namespace Obbevan.eApp.Models
{
    public class SurveyAnswers
    {
        /// <summary>
        /// sqlite-net creates a separate unique index for each column marked [Unique], so each such
        /// column must hold distinct values across all rows.
        /// </summary>
        [Unique]
        public int? Id { get; set; }

        [Unique]
        public string TempId { get; set; }
        public int QuestionId { get; set; }
        [Unique]
        public int? RecordId { get; set; } //used for adding a question to a record
        [Unique]
        public string RecordTempId { get; set; }
        public int ParentId { get; set; }
        [Unique]
        public int SkinId { get; set; }
        public int? AddedBy { get; set; }
        public string AddDate { get; set; }
        public int? LastUpdatedBy { get; set; }
        public string LastUpdateDate { get; set; }
        public string Question { get; set; }
        public string AdditionalQuestion { get; set; }
        public string Category { get; set; }
        public string Type { get; set; }
        public int Order { get; set; }
        public int Synced { get; set; }
    }
}
