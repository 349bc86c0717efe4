/*
 * Minimal record identity made of a numeric id, name, temporary id and Eguid.
 */
namespace Obbevan.eApp.Entities
{
	public class SurveyRecordPrimitives
	{
		public int Id { get; set; }

		public string Name { get; set; }

		public string TempId { get; set; }
		public string Eguid { get; set; }
	}
}
