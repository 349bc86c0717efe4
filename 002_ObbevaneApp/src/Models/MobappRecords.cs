using SQLite;

namespace Obbevan.eApp.Models {
    /// <summary>
    /// Local record list for a skin; Id stays null until the server assigns one, and TempId
    /// identifies the record before that.
    /// </summary>
    public class MobappRecords {
        /// <summary>Gets or sets the Id.</summary>
        /// <value>The Id.</value>
        [PrimaryKey]
        public int? Id { get; set; }

        /// <summary>Gets or sets the TempId.</summary>
        /// <value>The TempId.</value>
        public string
        TempId { get; set; }

        /// <summary>
        /// Extra identifier stored with the record.
        /// </summary>
        public string
        eguid { get; set; }

        /// <summary>Gets or sets the SkinId.</summary>
        /// <value>The SkinId.</value>
        [PrimaryKey]
        public int
        SkinId { get; set; }

        /// <summary>Gets or sets the OrderIndex.</summary>
        /// <value>The OrderIndex.</value>
        public int
        OrderIndex { get; set; }

        /// <summary>Gets or sets the Synced.</summary>
        /// <value>The Synced.</value>
        public int
        Synced { get; set; }
    }
}
