namespace Obbevan.eApp.Models {
    /// <summary>Local persistence of table field edit layout.</summary>
    public class FieldData {
        /// <summary>Gets or sets the ModuleId.</summary>
        /// <value>The ModuleId of the table.</value>
        public int
        ModuleId { get; set; }

        /// <summary>Gets or sets the FieldId.</summary>
        /// <value>The field id.</value>
        public string
        FieldId { get; set; }

        /// <summary>Gets or sets the FieldType.</summary>
        /// <value>The field type.</value>
        public string
        FieldType { get; set; }
    }
}
