/*
 * Bundles a user id with eight strings, one per survey table: records, answers, questions, module
 * fields and their values, field values, and secondary fields and their values.
 */
namespace Obbevan.eApp.Models
{
	public class SurveyDB
	{
		public int UserId { get; set; }
		public string surveyRecords { get; set; }
		public string surveyAnswers { get; set; }
		public string surveyQuestions { get; set; }
		public string surveyModuleFields { get; set; }
		public string surveyModuleFieldValues { get; set; }
		public string surveyFieldValues { get; set; }
		public string surveySecondaryFields { get; set; }
		public string surveySecondaryFieldValues { get; set; }
	}
}
