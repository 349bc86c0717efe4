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
        MassClose = 4,

        /// <summary>
        /// Same as Mobapp: the app's caching (Caching, ReportFragment) names the skins whose report
        /// rows are mobile-app records so, and caches parents and questions for the others.
        /// </summary>
        Survey = Mobapp,

        /// <summary>
        /// A drill skin
        /// </summary>
        Drill = 5,

        /// <summary>
        /// A catalog skin
        /// </summary>
        Catalog = 6,

        /// <summary>
        /// A walkthrough skin
        /// </summary>
        Walkthrough = 7,

        /// <summary>
        /// An interactive survey skin
        /// </summary>
        Interactive = 8,

        /// <summary>
        /// A nursing skin
        /// </summary>
        Nursing = 9,

        /// <summary>
        /// A therapy skin
        /// </summary>
        Therapy = 10
    }
}
