using System.Collections.Generic;

namespace Obbevan.eApp.Entities
{
    /// <summary>
    /// An app with its gauges, reports, skins and summaries.
    /// </summary>
    public class App
    {
        public IList<GaugeInfo> Gauges { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
        public IList<Report> Reports { get; set; }
        public IList<Skin> Skins { get; set; }
        public IList<Summary> Summaries { get; set; }
    }
}
