/*
 * Describes one report column: its id, bound field, data type and visibility.
 */
namespace Obbevan.eApp.Entities
{
    public class ReportColumnInfo
    {
        public ReportColumnDataType DataType { get; set; }
        public string Field { get; set; }
        public string Id { get; set; }
        public bool Visible { get; set; }
    }
}
