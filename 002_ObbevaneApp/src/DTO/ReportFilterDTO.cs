/*
 * Flat filter entry for a report; ReportFilter holds the type as ReportColumnDataType.
 */
namespace Obbevan.eApp.DTO
{
	public class ReportFilterDTO
	{
		public int ReportId { get; set; }

		public string Name { get; set; }

		public int DataType { get; set;}
	}
}
