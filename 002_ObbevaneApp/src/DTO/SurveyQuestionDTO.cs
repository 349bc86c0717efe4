/*
 * Two plain property bags for survey questions. SurveyQuestionDTO also carries SkinId and
 * AnswerDefault, which SurveyQuestionParentDTO lacks. Neither class checks or converts any value.
 */
using System;
using System.Xml.XPath;
using Obbevan.eApp.Entities;
using Obbevan.eApp.Services;

namespace Obbevan.eApp.DTO
{
    public class SurveyQuestionDTO
    {
        public int Id { get; set; }

        public int SkinId { get; set; }

        public string AnswerDefault { get; set; }

        public string Question { get; set; }

        public string AdditionalQuestion { get; set; }

        public string Category { get; set; }

        public string Type { get; set; }

        /// <summary>
        /// Order is a plain int, and nothing here sorts by it or keeps it unique.
        /// </summary>
        public int Order { get; set; }
    }

    public class SurveyQuestionParentDTO
    {
        public int Id { get; set; }

        public string Question { get; set; }

        public string AdditionalQuestion { get; set; }

        public string Category { get; set; }

        public string Type { get; set; }

        public int Order { get; set; }
    }
}
