using SQLite;

namespace Obbevan.eApp.Models {
    /// <summary>
    /// Local row for an app, keyed by the server id.
    /// </summary>
    public class Apps {
        /// <summary>Gets or sets the Id.</summary>
        /// <value>The Id.</value>
        [PrimaryKey]
        public int
        Id { get; set; }

        /// <summary>Gets or sets the Name.</summary>
        /// <value>The Name.</value>
        public string
        Name { get; set; }

        /// <summary>Gets or sets the Description.</summary>
        /// <value>The Description.</value>
        public string
        Description { get; set; }

        /// <summary>Gets or sets the DefaultSkinId.</summary>
        /// <value>The DefaultSkinId.</value>
        public int
        DefaultSkinId { get; set; }

        /// <summary>Gets or sets the Color.</summary>
        /// <value>The Color.</value>
        public int
        Color { get; set; }

        /// <summary>
        /// Stored as an int rather than a bool in this table.
        /// </summary>
        public int
        ShowAllReportFilters { get; set; }

        /// <summary>Gets or sets the IconURI.</summary>
        /// <value>The IconURI.</value>
        public string
        IconURI { get; set; } = "";
    }
}
