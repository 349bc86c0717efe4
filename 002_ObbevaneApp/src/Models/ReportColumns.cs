using SQLite;

namespace Obbevan.eApp.Models {
    /// <summary>
    /// Column definition for a report, keyed by column id and report; Visible is stored as an int
    /// flag.
    /// </summary>
    public class ReportColumns {
        /// <summary>Gets or sets the Id.</summary>
        /// <value>The Id.</value>
        [PrimaryKey]
        public string
        Id { get; set; }

        /// <summary>Gets or sets the ReportId.</summary>
        /// <value>The ReportId.</value>
        [PrimaryKey]
        public int
        ReportId { get; set; }

        /// <summary>Gets or sets the DataType.</summary>
        /// <value>The DataType.</value>
        public int
        DataType { get; set; }

        /// <summary>Gets or sets the Field.</summary>
        /// <value>The Field.</value>
        public string
        Field { get; set; }

        /// <summary>Gets or sets the Visible.</summary>
        /// <value>The Visible.</value>
        public int
        Visible { get; set; }

        /// <summary>Gets or sets the Index.</summary>
        /// <value>The Index.</value>
        public int
        Index { get; set; }
    }
}
