/*
 * A stored module field definition for each skin. The integer columns Required, Retain,
 * AllowDuplicates, ReadOnly, Increment and IsScannable carry the same-named bool settings of
 * FieldInfo, and Order sets display order.
 */
using System;
using Obbevan.eApp.Entities;
using SQLite;

namespace Obbevan.eApp.Models
{
    public class SurveyModuleFields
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
        public int Order { get; set; }
    }
}
