using SQLite;

namespace Obbevan.eApp.Models {
    /// <summary>
    /// Stored copy of a field, keyed by field id and skin. The flags are ints, and Type is stored
    /// as an int.
    /// </summary>
    public class SkinFields {
        /// <summary>Gets or sets the Id.</summary>
        /// <value>The Id.</value>
        [PrimaryKey]
        public string
        Id { get; set; }

        /// <summary>Gets or sets the SkinId.</summary>
        /// <value>The SkinId.</value>
        [PrimaryKey]
        public int
        SkinId { get; set; }

        /// <summary>Gets or sets the Type.</summary>
        /// <value>The Type.</value>
        public int
        Type { get; set; }

        /// <summary>Gets or sets the Label.</summary>
        /// <value>The Label.</value>
        public string
        Label { get; set; }

        /// <summary>Gets or sets the Required.</summary>
        /// <value>The Required.</value>
        public int
        Required { get; set; }

        /// <summary>Gets or sets the Retain.</summary>
        /// <value>The Retain.</value>
        public int
        Retain { get; set; }

        /// <summary>Gets or sets the AllowDuplicates.</summary>
        /// <value>The AllowDuplicates.</value>
        public int
        AllowDuplicates { get; set; }

        /// <summary>Gets or sets the ReadOnly.</summary>
        /// <value>The ReadOnly.</value>
        public int
        ReadOnly { get; set; }

        /// <summary>Gets or sets the Increment.</summary>
        /// <value>The Increment.</value>
        public int
        Increment { get; set; }

        /// <summary>Gets or sets the IsScannable.</summary>
        /// <value>The IsScannable.</value>
        public int
        IsScannable { get; set; }

        /// <summary>Gets or sets the Items.</summary>
        /// <value>The Items.</value>
        public string
        Items { get; set; }

        /// <summary>Gets or sets the MSG.</summary>
        /// <value>The MSG value.</value>
        public string
        MSG { get; set; }
    }
}
