using SQLite;

namespace Obbevan.eApp.Models {
    /// <summary>
    /// Owner names cached per skin, keyed by owner id and skin.
    /// </summary>
    public class Owners {
        /// <summary>Gets or sets the Id.</summary>
        /// <value>The Id.</value>
        [PrimaryKey]
        public int
        Id { get; set; }

        /// <summary>Gets or sets the SkinId.</summary>
        /// <value>The SkinId.</value>
        [PrimaryKey]
        public int
        SkinId { get; set; }

        /// <summary>Gets or sets the Name.</summary>
        /// <value>The Name.</value>
        public string
        Name { get; set; }
    }
}
