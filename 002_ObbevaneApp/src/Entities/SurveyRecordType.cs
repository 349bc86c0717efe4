using System;

namespace Obbevan.eApp.Entities
{
    /// <summary>
    /// Possible types to group survey, mobile app or reports records.
    /// </summary>
    public enum SurveyRecordType
    {
        /// <summary>
        /// Group by name of a record.
        /// </summary>
        Text = 0,

        /// <summary>
        /// Group by date of a record.
        /// </summary>
        Date = 1,

        /// <summary>
        /// Group by date and time of a record.
        /// </summary>
        DateTime = 2,

        /// <summary>
        /// Group by a list.
        /// </summary>
        List = 3,

        /// <summary>
        /// Same as Date.
        /// </summary>
        date = Date
    }
}
