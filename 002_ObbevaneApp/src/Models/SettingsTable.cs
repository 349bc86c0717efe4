using SQLite;

namespace Obbevan.eApp.Models {
    /// <summary>
    /// The setting value is stored as a string in the lowercase column size.
    /// </summary>
    public class SettingsTable {
        /// <summary>Gets or sets the Id.</summary>
        /// <value>The Id.</value>
        [PrimaryKey]
        public int
        Id { get; set; }

        /// <summary>Gets or sets the size.</summary>
        /// <value>The size.</value>
        public string
        size { get; set; }
    }
}
