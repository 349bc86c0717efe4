/*
 * Flat form of a report definition; the Report entity holds SkinAction as an enum rather than an
 * integer.
 */
namespace Obbevan.eApp.DTO
{
	public class ReportDTO
	{
		public int Id { get; set; }

		public int SkinId { get; set; }

		public string Title { get; set; }

		public int SkinAction { get; set; }

		public string SkinFieldId { get; set; }
		public int MassCloseSkinId { get; set; }
	}
}
