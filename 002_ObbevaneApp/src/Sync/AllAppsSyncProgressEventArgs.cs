using System;
using System.Collections.Generic;

namespace Obbevan.eApp.Sync
{
    /// <summary>
    /// Event data for a sync covering several applications; all four maps share the AppID as key,
    /// so a consumer can pair completed and total counts per application. Counts are short, capping
    /// each at 32767.
    /// </summary>
    public class AllAppsSyncProgressEventArgs : EventArgs
    {
        /// <summary>
        ///     Get the number of Records completed in the Sync, by AppID
        /// </summary>
        public IDictionary<int, short> CompletedRecordsPerApp { get; internal set; }

        /// <summary>
        ///     Get the Amount of Media completed in the Sync, by AppID
        /// </summary>
        public IDictionary<int, short> CompletedMediaPerApp { get; internal set; }

        /// <summary>
        ///     Get the total number of Records marked for Sync, by AppID
        /// </summary>
        public IDictionary<int, short> TotalRecordsPerApp { get; internal set; }

        /// <summary>
        ///     Get the total Amount of Media marked for Sync, by AppID
        /// </summary>
        public IDictionary<int, short> TotalMediaPerApp { get; internal set; }
    }
}
