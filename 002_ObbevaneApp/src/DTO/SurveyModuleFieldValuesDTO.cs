/*
 * One module field value for a survey record, identified by record id or temporary id and by skin.
 */
namespace Obbevan.eApp.DTO
{
	public class SurveyModuleFieldValuesDTO
	{
		public string FieldId { get; set; }

		public int RecordId { get; set; }

		public string RecordTempId { get; set; }

		public int SkinId { get; set; }

		public string Value { get; set; }
	}
}
