namespace Obbevan.eApp.Entities
{
    /// <summary>
    /// Indicates what kind of action can be performed given various permissions.
    /// </summary>
    public enum SkinAction
    {
        /// <summary>
        /// Create a new record.
        /// </summary>
        Create = 1,

        /// <summary>
        /// View an existing record.
        /// </summary>
        Read = 0,

        /// <summary>
        /// Update an existing record.
        /// </summary>
        Update = 2,

        /// <summary>
        /// Same as Read.
        /// </summary>
        View = Read,

        /// <summary>
        /// Same as Create.
        /// </summary>
        Add = Create,

        /// <summary>
        /// Same as Create.
        /// </summary>
        Insert = Create,

        /// <summary>
        /// Same as Update.
        /// </summary>
        EditAdd = Update
    }
}
