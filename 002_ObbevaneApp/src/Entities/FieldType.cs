namespace Obbevan.eApp.Entities
{
    /// <summary>
    /// Type of a field.
    /// </summary>
    public enum FieldType
    {
        /// <summary>
        /// Unknown, default value
        /// </summary>
        Unknown,

        /// <summary>
        /// Currency
        /// </summary>
        Currency,

        /// <summary>
        /// Date
        /// </summary>
        Date,

        /// <summary>
        /// Date & time
        /// </summary>
        DateTime,

        /// <summary>
        /// Email
        /// </summary>
        Email,

        /// <summary>
        /// Image
        /// </summary>
        Image,

        /// <summary>
        /// Multi-select list
        /// </summary>
        MultiSelectList,

        /// <summary>
        /// Numeric field
        /// </summary>
        NumericField,

        /// <summary>
        /// Owner
        /// </summary>
        Owner,

        /// <summary>
        /// Password
        /// </summary>
        Password,

        /// <summary>
        /// Phone
        /// </summary>
        Phone,

        /// <summary>
        /// Radio list
        /// </summary>
        RadioList,

        /// <summary>
        /// Reference
        /// </summary>
        Reference,

        /// <summary>
        /// Relationship
        /// </summary>
        Relationship,

        /// <summary>
        /// Signature
        /// </summary>
        Signature,

        /// <summary>
        /// Single-select list
        /// </summary>
        SingleSelectList,

        /// <summary>
        /// Switch
        /// </summary>
        Switch,

        /// <summary>
        /// Text area
        /// </summary>
        TextArea,

        /// <summary>
        /// Text field
        /// </summary>
        TextField,

        /// <summary>
        /// Time
        /// </summary>
        Time,

        /// <summary>
        /// URI
        /// </summary>
        Uri,

        /// <summary>
        /// Timer
        /// </summary>
        Timer,

        /// <summary>
        /// PLI (Parts List Item Table)
        /// </summary>
        PLI,

        /// <summary>
        /// teammembers
        /// </summary>
        TeamMembers,

        /// <summary>
        /// HTML
        /// </summary>
        HTML,

        /// <summary>
        /// NotesLog
        /// </summary>
        NotesLog,

        /// <summary>
        /// MessageBox
        /// </summary>
        MessageBox
    }
}
