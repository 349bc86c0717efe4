using SQLite;

namespace Obbevan.eApp.Models {
    /// <summary>
    /// Cached reference names, keyed by id, field and skin together.
    /// </summary>
    public class References {
        /// <summary>Gets or sets the Id.</summary>
        /// <value>The Id.</value>
        [PrimaryKey]
        public int
        Id { get; set; }

        /// <summary>Gets or sets the FieldId.</summary>
        /// <value>The FieldId.</value>
        [PrimaryKey]
        public string
        FieldId { get; set; }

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
