using System;
using System.Collections.Generic;
using System.IO;

namespace Obbevan.eApp.Entities
{
    /// <summary>
    /// An app with its gauges, reports, skins and summaries.
    /// </summary>
    public class App
    {
        /// <summary>
        /// Folder under which the app keeps its files, such as synced media: the personal folder (on
        /// Android the app's files folder), or the current folder where there is none.
        /// </summary>
        public static DirectoryInfo StorageDirectory { get; set; } = new DirectoryInfo(Path.Combine(".", Environment.GetFolderPath(Environment.SpecialFolder.Personal)));

        public IList<GaugeInfo> Gauges { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
        public IList<Report> Reports { get; set; }
        public IList<Skin> Skins { get; set; }
        public IList<Summary> Summaries { get; set; }
    }
}
