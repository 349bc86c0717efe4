using System;

namespace Obbevan.eApp.Sync
{
    /// <summary>
    /// Arguments that describe the status change for a sync task
    /// </summary>
    public class SyncStatusChangedEventArgs : EventArgs
    {
        /// <summary>
        /// AppId stays 0 with this overload, so it describes a status change for all apps.
        /// </summary>
        public SyncStatusChangedEventArgs(bool isAppSyncAvailable)
        {
            this.IsAppSyncAvailable = isAppSyncAvailable;
        }
        /// <summary>
        /// Creates an instance of the task status change for an app
        /// </summary>
        /// <param name="appId">The id of the app for which status is indicated</param>
        /// <param name="isAppSyncAvailable">True if the app can be synced, false if not</param>
        public SyncStatusChangedEventArgs(int appId, bool isAppSyncAvailable)
        {
            this.AppId = appId;
            this.IsAppSyncAvailable = isAppSyncAvailable;
        }

        /// <summary>
        /// Gets or sets the id of the app for which status is indicated
        /// </summary>
        public int AppId { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating if the app can be synced, false if not
        /// </summary>
        public bool IsAppSyncAvailable { get; private set; }
    }
}
