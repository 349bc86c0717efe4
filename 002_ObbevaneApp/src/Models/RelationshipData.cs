namespace Obbevan.eApp.Models {
    /// <summary>
    /// Plain key and value pair for a module; it has no PrimaryKey attribute.
    /// </summary>
    public class RelationshipData {
        /// <summary>Gets or sets the ModuleId.</summary>
        /// <value>The ModuleId.</value>
        public int
        ModuleId { get; set; }

        /// <summary>Gets or sets the Key.</summary>
        /// <value>The Key.</value>
        public int
        Key { get; set; }

        /// <summary>Gets or sets the Value.</summary>
        /// <value>The Value.</value>
        public string
        Value { get; set; }
    }
}
