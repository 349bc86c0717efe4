/*
 * A stored question for each skin: default answer, question text, additional text, category, type
 * and order; SurveyAnswers repeats these text columns.
 */
using System;
using Obbevan.eApp.Entities;
using SQLite;

namespace Obbevan.eApp.Models
{
    public class SurveyQuestions
    {
        [PrimaryKey]
        public int Id { get; set; }
        [PrimaryKey]
        public int SkinId { get; set; }
        public string AnswerDefault { get; set; }
        public string Question { get; set; }
        public string AdditionalQuestion { get; set; }
        public string Category { get; set; }
        public string Type { get; set; }
        public int Order { get; set; }
    }
}
