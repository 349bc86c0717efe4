using System;

namespace Obbevan.eApp.Entities
{
    /// <summary>
    /// Possible values for data type column of a report
    /// </summary>
    public enum ReportColumnDataType
    {
        /// <summary>
        /// Date time column in a report
        /// </summary>
        DateTime = 0,

        /// <summary>
        /// Numeric column in a report. Could be Numeric field or Currency field.
        /// </summary>
        Numeric = 1,

        /// <summary>
        /// Text based column in a report 
        /// </summary>
        String = 2,

        /// <summary>
        /// Same as DateTime.
        /// </summary>
        Date = DateTime,

        /// <summary>
        /// Same as Numeric.
        /// </summary>
        Number = Numeric,

        /// <summary>
        /// Same as String.
        /// </summary>
        Text = String,

        /// <summary>
        /// Same as Numeric.
        /// </summary>
        Int32 = Numeric
    }
}
