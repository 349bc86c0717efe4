using System;
using System.Xml.XPath;
using Obbevan.eApp.Entities;
using Obbevan.eApp.Services;

namespace Obbevan.eApp.DTO
{
    /// <summary>
    /// Minimal identity of a survey record; Id, TempId and eguid are separate identifiers, so a
    /// record made offline can be matched to its server copy.
    /// </summary>
    public class SurveyRecordDTO
    {
        /// <summary>
        ///  ID of this record
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Temporary ID of this record if this was created offline
        /// </summary>
        public string TempId { get; set; }

        /// <summary>
        /// System Guid of this record
        /// </summary>
        public string eguid { get; set; }

        /// <summary>
        /// Name of this record
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Type of this record record
        /// </summary>
        public int RecordType { get; set; }
    }
}
