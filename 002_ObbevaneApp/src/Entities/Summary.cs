/*
 * The setters are internal, so only code in this assembly can fill these values.
 */
namespace Obbevan.eApp.Entities
{
	public class Summary
	{
		public int Color { get; internal set; }

		public bool IsFromDevice { get; internal set; }

		public int ReportId { get; internal set; }

		public string Title { get; internal set; }

		public float Value { get; internal set; }
	}
}
