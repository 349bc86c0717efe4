namespace Obbevan.eApp.Models {
    /// <summary>
    /// One cell value in a report, identified by its column, report, record and index.
    /// </summary>
    public class ReportData {
        /// <summary>Gets or sets the ColumnId.</summary>
        /// <value>The ColumnId.</value>
        public string
        ColumnId { get; set; }

        /// <summary>Gets or sets the ReportId.</summary>
        /// <value>The ReportId.</value>
        public int
        ReportId { get; set; }

        /// <summary>Gets or sets the RecordId.</summary>
        /// <value>The RecordId.</value>
        public int
        RecordId { get; set; }

        /// <summary>Gets or sets the Value.</summary>
        /// <value>The Value.</value>
        public string
        Value { get; set; }

        /// <summary>Gets or sets the Index.</summary>
        /// <value>The Index.</value>
        public int
        Index { get; set; }
    }
}
