using SQLite;

namespace Obbevan.eApp.Models {
    /// <summary>
    /// Cached report definition; SortAscending is stored as an int flag.
    /// </summary>
    public class Reports {
        /// <summary>Gets or sets the Id.</summary>
        /// <value>The Id.</value>
        [PrimaryKey]
        public int
        Id { get; set; }

        /// <summary>Gets or sets the SkinId.</summary>
        /// <value>The SkinId.</value>
        public int
        SkinId { get; set; }

        /// <summary>Gets or sets the Title.</summary>
        /// <value>The Title.</value>
        public string
        Title { get; set; }

        /// <summary>Gets or sets the SkinAction.</summary>
        /// <value>The SkinAction.</value>
        public int
        SkinAction { get; set; }

        /// <summary>Gets or sets the SkinFieldId.</summary>
        /// <value>The SkinFieldId.</value>
        public string
        SkinFieldId { get; set; }

        /// <summary>Gets or sets the Record Count.</summary>
        /// <value>The Record Count.</value>
        public int
        TotalRecordCount { get; set; }

        /// <summary>Gets or sets the SortColumnID.</summary>
        /// <value>The SortColumnID.</value>
        public string
        SortColumnId { get; set; }

        /// <summary>Gets or sets the SortAscending.</summary>
        /// <value>The SortAscending.</value>
        public int
        SortAscending { get; set; }

        /// <summary>
        /// Skin used for mass-close on this report.
        /// </summary>
        public int
        MassCloseSkinId { get; set; }
    }
}
