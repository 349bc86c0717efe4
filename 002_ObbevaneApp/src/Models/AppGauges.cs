using SQLite;

namespace Obbevan.eApp.Models {
    /// <summary>
    /// One gauge row per app and index; the two PrimaryKey attributes mark a composite key.
    /// </summary>
    public class AppGauges {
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

        /// <summary>Gets or sets the Label.</summary>
        /// <value>The Label.</value>
        public string
        Label { get; set; }

        /// <summary>Gets or sets the Value.</summary>
        /// <value>The Value.</value>
        public float
        Value { get; set; }

        /// <summary>Gets or sets the Threshold.</summary>
        /// <value>The Threshold.</value>
        public float
        Threshold { get; set; }

        /// <summary>Gets or sets the Color.</summary>
        /// <value>The Color.</value>
        public int
        Color { get; set; }

        /// <summary>
        /// Report linked to this gauge.
        /// </summary>
        public int
        ReportId { get; set; }
    }
}
