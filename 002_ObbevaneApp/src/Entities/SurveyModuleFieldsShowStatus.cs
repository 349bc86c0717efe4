namespace Obbevan.eApp.Entities
{
    /// <summary>
    /// Possible configurations for showing a survey question field
    /// </summary>
    public enum SurveyModuleFieldsShowStatus
    {
        /// <summary>
        /// This question should never be shown.
        /// </summary>
        Never = 0,

        /// <summary>
        /// This question should always be shown.
        /// </summary>
        Always = 1,

        /// <summary>
        /// This question should be shown when evaluating SurveyModuleFieldsShowCondition of a question is true.
        /// </summary>
        Conditional = 2,

        /// <summary>
        /// Same as Conditional.
        /// </summary>
        Condition = Conditional
    }
}
