using SQLite;

namespace Obbevan.eApp.Models {
    /// <summary>
    /// Saved screen state, keyed by app and skin, holding the action, field, selection and
    /// serialized data; IsReportRecord is stored as an int flag.
    /// </summary>
    public class Recovery {
        /// <summary>Gets or sets the AppId.</summary>
        /// <value>The AppId.</value>
        [PrimaryKey]
        public int
        AppId { get; set; }

        /// <summary>Gets or sets the SkinId.</summary>
        /// <value>The SkinId.</value>
        [PrimaryKey]
        public int
        SkinId { get; set; }

        /// <summary>Gets or sets the SkinAction.</summary>
        /// <value>The SkinAction.</value>
        public int
        SkinAction { get; set; }

        /// <summary>Gets or sets the SkinFieldId.</summary>
        /// <value>The SkinFieldId.</value>
        public string
        SkinFieldId { get; set; }

        /// <summary>Gets or sets the SelectedId.</summary>
        /// <value>The SelectedId.</value>
        public int
        SelectedId { get; set; }

        /// <summary>Gets or sets the IsReportRecord.</summary>
        /// <value>The IsReportRecord.</value>
        public int
        IsReportRecord { get; set; }

        /// <summary>Gets or sets the Data.</summary>
        /// <value>The Data.</value>
        public string
        Data { get; set; }
    }
}
