using SQLite;

namespace Obbevan.eApp.Models {
    /// <summary>
    /// Metadata for a stored file, keyed by its system file name. The property name is spelled as
    /// it stands, and renaming it changes the column name.
    /// </summary>
    public class ContentData {
        /// <summary>Gets or sets the SystemFileName.</summary>
        /// <value>The SystemFileName.</value>
        [PrimaryKey]
        public string
        SystemFielName { get; set; }

        /// <summary>Gets or sets the UserFileName.</summary>
        /// <value>The UserFileName.</value>
        public string
        UserFileName { get; set; }

        /// <summary>Gets or sets the ModuleId.</summary>
        /// <value>The ModuleId.</value>
        public int
        ModuleId { get; set; }

        /// <summary>Gets or sets the ReferenceId.</summary>
        /// <value>The ReferenceId.</value>
        public int
        ReferenceId { get; set; }

        /// <summary>Gets or sets the Type.</summary>
        /// <value>The Type.</value>
        public string
        Type { get; set; }

        /// <summary>Gets or sets the ContentType.</summary>
        /// <value>The ContentType.</value>
        public string
        ContentType { get; set; }

        /// <summary>Gets or sets the Extension.</summary>
        /// <value>The Extension.</value>
        public string
        Extension { get; set; }
    }
}
