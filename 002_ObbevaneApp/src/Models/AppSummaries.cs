using SQLite;

namespace Obbevan.eApp.Models {
    /// <summary>
    /// One summary tile per app and index.
    /// </summary>
    public class AppSummaries {
        /// <summary>Gets or sets the AppId.</summary>
        /// <value>The AppId.</value>
        [PrimaryKey]
        public int
        AppId { get; set; }

        /// <summary>Gets or sets the Index.</summary>
        /// <value>The Index.</value>
        [PrimaryKey]
        public int
        Index { get; set; }

        /// <summary>Gets or sets the Title.</summary>
        /// <value>The Title.</value>
        public string
        Title { get; set; }

        /// <summary>Gets or sets the Value.</summary>
        /// <value>The Value.</value>
        public float
        Value { get; set; }

        /// <summary>
        /// Stored as an int used as a flag, like the other SQLite flag columns.
        /// </summary>
        public int
        IsFromDevice { get; set; }

        public int
        Color { get; set; }

        public int
        ReportId { get; set; }
    }
}
