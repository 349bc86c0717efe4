using SQLite;

namespace Obbevan.eApp.Models {
    /// <summary>
    /// Filter definitions for a report, keyed by report and index.
    /// </summary>
    public class ReportFilters {
        /// <summary>Gets or sets the ReportId.</summary>
        /// <value>The ReportId.</value>
        [PrimaryKey]
        public int
        ReportId { get; set; }

        /// <summary>Gets or sets the Index.</summary>
        /// <value>The Index.</value>
        [PrimaryKey]
        public int
        Index { get; set; }

        /// <summary>Gets or sets the Name.</summary>
        /// <value>The Name.</value>
        public string
        Name { get; set; }

        /// <summary>Gets or sets the DataType.</summary>
        /// <value>The DataType.</value>
        public int
        DataType { get; set; }
    }
}
