using SQLite;

namespace Obbevan.eApp.Models {
    /// <summary>
    /// One stored field value, keyed by field, skin and record; RecordId may be null for a record
    /// that has no server id yet.
    /// </summary>
    public class MobappFieldValues {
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

        /// <summary>Gets or sets the RecordId.</summary>
        /// <value>The RecordId.</value>
        [PrimaryKey]
        public int? RecordId { get; set; }

        /// <summary>Gets or sets the RecordTempId.</summary>
        /// <value>The RecordTempId.</value>
        public string
        RecordTempId { get; set; }

        /// <summary>Gets or sets the Value.</summary>
        /// <value>The Value.</value>
        public string
        Value { get; set; }

        /// <summary>Gets or sets the Index.</summary>
        /// <value>The Index.</value>
        public int
        Index { get; set; }
    }
}
