namespace Obbevan.eApp.Entities
{
    /// <summary>
    /// Possible types of conditions which when evaluated to true, shows a question of a survey.
    /// </summary>
    public enum SurveyModuleFieldsShowCondition
    {
        /// <summary>
        /// No conditions.
        /// </summary>
        None = 0,

        /// <summary>
        /// Field value should be equal to the value specified.
        /// </summary>
        Equal = 1,

        /// <summary>
        /// Field value should not be equal to the value specified.
        /// </summary>
        NotEqual = 2,

        /// <summary>
        /// Same as Equal.
        /// </summary>
        EqualTo = Equal,

        /// <summary>
        /// Same as NotEqual.
        /// </summary>
        NotEqualTo = NotEqual
    }
}
