namespace Obbevan.eApp.Models {
    /// <summary>
    /// Describes a link between two modules through a field. The property name SourceMOdule is
    /// spelled as it stands.
    /// </summary>
    public class RelationshipObjects {
        /// <summary>Gets or sets the SourceMOdule.</summary>
        /// <value>The SourceMOdule.</value>
        public int
        SourceMOdule { get; set; }

        /// <summary>Gets or sets the Module.</summary>
        /// <value>The Module.</value>
        public int
        Module { get; set; }

        /// <summary>Gets or sets the RelationshipType.</summary>
        /// <value>The RelationshipType.</value>
        public int
        RelationshipType { get; set; }

        /// <summary>Gets or sets the Field.</summary>
        /// <value>The Field.</value>
        public string
        Field { get; set; }
    }
}
