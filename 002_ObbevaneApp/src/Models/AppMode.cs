using SQLite;

namespace Obbevan.eApp.Models {
    /// <summary>
    /// Stores one mode string per app, keyed by AppId.
    /// </summary>
    public class AppMode {
        /// <summary>Gets or sets the AppId.</summary>
        /// <value>The AppId.</value>
        [PrimaryKey]
        public int
        AppId { get; set; }

        /// <summary>Gets or sets the Mode.</summary>
        /// <value>The Mode.</value>
        public string
        Mode { get; set; }
    }
}
