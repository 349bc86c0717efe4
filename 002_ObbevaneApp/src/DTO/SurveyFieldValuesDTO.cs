/*
 * One field value of a survey answer, keyed by answer id or temporary id.
 */
namespace Obbevan.eApp.DTO
{
	public class SurveyFieldValuesDTO
	{
		public int AnswerId { get; set; }

		public string AnswerTempId { get; set; }

		public string FieldId { get; set; }

		public string Value { get; set; }
	}
}
