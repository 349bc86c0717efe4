namespace Obbevan.eApp.Models {
    /// <summary>
    /// Label and value for one field of a relationship; it has no PrimaryKey attribute.
    /// </summary>
    public class RelationshipDetails {
        /// <summary>Gets or sets the RelationshipId.</summary>
        /// <value>The RelationshipId.</value>
        public int
        RelationshipId { get; set; }

        /// <summary>Gets or sets the FieldId.</summary>
        /// <value>The FieldId.</value>
        public string
        FieldId { get; set; }

        /// <summary>Gets or sets the SkinId.</summary>
        /// <value>The SkinId.</value>
        public int
        SkinId { get; set; }

        /// <summary>Gets or sets the Label.</summary>
        /// <value>The Label.</value>
        public string
        Label { get; set; }

        /// <summary>Gets or sets the Value.</summary>
        /// <value>The Value.</value>
        public string
        Value { get; set; }
    }
}
