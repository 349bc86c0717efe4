/*
 * Flat set of survey-specific settings keyed by SkinId, using the same property names as the
 * Survey entity. Each integer option here appears on Survey as a bool or an enum, and RecordItems,
 * Mapping and QuestionCategoryOrder are single strings here but a list or a dictionary on Survey.
 */
namespace Obbevan.eApp.DTO
{
	public class SurveyExtraDTO
	{
		public int SkinId { get; set; }

		public string PrimaryAnswerFieldId { get; set; }

		public string RecordItems { get; set; }

		public int RecordType { get; set; }

		public int ShowPrimaryAnswerFieldValue { get; set; }

		public int UseExistingQuestionsOnly { get; set; }

		public int TransferAllQuestions { get; set; }

		public int TypeToParent { get; set; }
		public int TypeRequired {get; set;}
		public string ModuleFieldsMessageOnEnter { get; set; }

		public string ModuleFieldsMessageOnExit { get; set; }

		public int ModuleFieldsShowCondition { get; set; }

		public string ModuleFieldsShowConditionFieldId { get; set; }

		public string ModuleFieldsShowConditionFieldValue { get; set; }

		public int ShowModuleFieldsOnEnter { get; set; }

		public int ShowModuleFieldsOnExit { get; set; }

		public string Mapping { get; set; }

		public string QuestionCategoryOrder { get; set; }

		public string SecondaryFieldsTitle { get; set; }

		public int ShowSecondaryFields { get; set; }
	}
}
