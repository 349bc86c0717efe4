/*
 * Survey skin definition that extends Skin with question, field and silo lists, display rules for
 * module and secondary fields, and relationship maps. TypeSiloItems and CategorySiloItems start as
 * empty lists, and every other collection starts null. The integer options of SurveyExtraDTO
 * appear here as bools or enums.
 */
using System.Collections.Generic;

namespace Obbevan.eApp.Entities
{
	public class Survey : Skin
	{
		public IList<SiloItem> TypeSiloItems { get; set; } = new List<SiloItem>();

		public IList<SiloItem> CategorySiloItems { get; set; } = new List<SiloItem>();

		public IDictionary<string, string> Mapping { get; set; }

		public IList<FieldInfo> ModuleFields { get; set; }

		public string ModuleFieldsMessageOnEnter { get; set; }

		public string ModuleFieldsMessageOnExit { get; set; }

		public string ModuleFieldsShowConditionFieldId { get; set; }

		public string ModuleFieldsShowConditionFieldValue { get; set; }

		public SurveyModuleFieldsShowCondition ModuleFieldsShowCondition { get; set; }

		public IList<string> QuestionCategoryOrder { get; set; }

		public IList<SurveyQuestion> Questions { get; set; }

		public string PrimaryAnswerFieldId { get; set; }

		public IList<string> RecordItems { get; set; }

		public SurveyRecordType RecordType { get; set; }

		public IList<FieldInfo> SecondaryFields { get; set; }

		public string SecondaryFieldsTitle { get; set; }

		public bool ShowSecondaryFields { get; set; }

		public bool ShowPrimaryAnswerFieldValue { get; set; }

		public SurveyModuleFieldsShowStatus ShowModuleFieldsOnEnter { get; set; }

		public SurveyModuleFieldsShowStatus ShowModuleFieldsOnExit { get; set; }

		public bool UseExistingQuestionsOnly { get; set; }

		public bool TransferAllQuestions { get; set; }

		public bool TypeToParent { get; set; }
		public bool TypeRequired { get; set; }

		/// <summary>
		/// Unlike the interface-typed collections elsewhere in this class, these two maps use the
		/// concrete Dictionary and List types.
		/// </summary>
		public Dictionary<string,List<RelationshipItem>> QuestionRelationships { get; set; }

        public Dictionary<string, List<RelationshipItem>> PrimaryRelationships { get; set; }

    }
}
