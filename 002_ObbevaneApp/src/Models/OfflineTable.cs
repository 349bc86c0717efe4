using SQLite;

namespace Obbevan.eApp.Models {
    /// <summary>
    /// Status string stored per id.
    /// </summary>
    public class OfflineTable {
        /// <summary>Gets or sets the id.</summary>
        /// <value>The id.</value>
        [PrimaryKey]
        public int
        Id { get; set; }

        /// <summary>Gets or sets the Status.</summary>
        /// <value>The Status.</value>
        public string
        Status { get; set; }
    }
}
