using Obbevan.eApp.Entities;
using SQLite;

namespace Obbevan.eApp.Models
{
    /// <summary>
    /// Per-skin survey settings, one row per SkinId; the flag columns are ints rather than bools.
    /// </summary>
    public class SurveyExtras
    {
        [PrimaryKey]
        public int SkinId { get; set; }
        public string PrimaryAnswerFieldId { get; set; }
        public string RecordItems { get; set; }
        public int RecordType { get; set; }
        public int ShowPrimaryAnswerFieldValue { get; set; }
        public int UseExistingQuestionsOnly { get; set; }
        public int TransferAllQuestions { get; set; }
        public int TypeToParent { get; set; }
        public int TypeRequired { get; set; }
        public string ModuleFieldsMessageOnEnter { get; set; }
        public string ModuleFieldsMessageOnExit { get; set; }
        public int ModuleFieldsShowCondition { get; set; }
        public string ModuleFieldsShowConditionFieldId { get; set; }
        public string ModuleFieldsShowConditionFieldValue { get; set; }
        public int ShowModuleFieldsOnEnter { get; set; }
        public int ShowModuleFieldsOnExit { get; set; }
        /// <summary>
        /// Kept as a single string; the shown code does not parse it.
        /// </summary>
        public string Mapping { get; set; } //list of mobappquestionids to loaded system Ids
        public string QuestionCategoryOrder { get; set; }         
        public string SecondaryFieldsTitle { get; set; }
        /// <summary>
        /// For MSPs.
        /// This should only be 0 or 1, 'Yes' or 'No'; needs to be looked at as a string if either record values exist, or as a boolean otherwise; 
        /// so, we set it to 1 when there is a required secondary field for any record/skin; we'll set it to 0 when it's re-initialized when no skins/records exist, or
        /// we update it when the last record/skin disappears
        /// </summary>
        public int ShowSecondaryFields { get; set; }
	}
}
