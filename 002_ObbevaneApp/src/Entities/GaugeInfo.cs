/*
 * Plain data for one gauge: label, color, linked report id, current value and threshold.
 */
namespace Obbevan.eApp.Entities
{
    public class GaugeInfo
    {
        public int Color { get; set; }
        public string Label { get; set; }
        public int ReportId { get; set; }
        public float Threshold { get; set; }
        public float Value { get; set; }
    }
}
