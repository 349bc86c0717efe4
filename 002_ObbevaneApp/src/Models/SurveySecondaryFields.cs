/*
 * A stored secondary field definition for each skin. It has the same columns as SurveyModuleFields
 * except Order, with bool settings held as integers.
 */
using System;
using Obbevan.eApp.Entities;
using SQLite;

namespace Obbevan.eApp.Models
{
    public class SurveySecondaryFields
    {
        [PrimaryKey]
        public string Id { get; set; }
        [PrimaryKey]
        public int SkinId { get; set; }
        public int Type { get; set; }
        public string Label { get; set; }
        public int Required { get; set; }
        public int Retain { get; set; }
        public int AllowDuplicates { get; set; }
        public int ReadOnly { get; set; }
        public int Increment { get; set; }
        public int IsScannable { get; set; }
        public string Items { get; set; }
    }
}
