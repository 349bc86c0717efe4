namespace Obbevan.eApp.Entities
{
    /// <summary>
    /// Possible values of skin type
    /// </summary>
    public enum SkinType
    {
        /// <summary>
        /// A mobile app skin
        /// </summary>
        Mobapp = 0,

        /// <summary>
        /// A basic survey skin
        /// </summary>
        BasicSurvey = 1,

        /// <summary>
        /// A connected survey skin
        /// </summary>
        ConnectedSurvey = 2,

        /// <summary>
        /// A matrix survey skin
        /// </summary>
        MatrixSurvey = 3,

        /// <summary>
        /// A Mass close skin
        /// </summary>
        MassClose = 4
    }
}
