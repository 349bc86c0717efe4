using System;

namespace Obbevan.eApp.Models {
    /// <summary>
    /// Queued offline job for an account, user and app. Progress, Cancel and Completed are stored
    /// as ints; StartTime and EndTime stay null until they are set.
    /// </summary>
    public class MobileOfflineQueue {
        /// <summary>Gets or sets the SystemId.</summary>
        /// <value>The SystemId.</value>
        public int
        SystemId { get; set; }

        /// <summary>Gets or sets the AddedDate.</summary>
        /// <value>The AddedDate.</value>
        public DateTime
        AddedDate { get; set; }

        /// <summary>Gets or sets the AccountId.</summary>
        /// <value>The AccountId.</value>
        public int
        AccountId { get; set; }

        /// <summary>Gets or sets the UserId.</summary>
        /// <value>The UserId.</value>
        public int
        UserId { get; set; }

        /// <summary>Gets or sets the AppId.</summary>
        /// <value>The AppId.</value>
        public int
        AppId { get; set; }

        /// <summary>Gets or sets the Progress.</summary>
        /// <value>The Progress.</value>
        public int
        Progress { get; set; }

        /// <summary>Gets or sets the Cancel.</summary>
        /// <value>The Cancel.</value>
        public int
        Cancel { get; set; }

        /// <summary>Gets or sets the Completed.</summary>
        /// <value>The Completed.</value>
        public int
        Completed { get; set; }

        /// <summary>Gets or sets the DataFile.</summary>
        /// <value>The DataFile.</value>
        public string
        DataFile { get; set; }

        /// <summary>Gets or sets the LastCheck.</summary>
        /// <value>The LastCheck.</value>
        public DateTime
        LastCheck { get; set; }

        /// <summary>Gets or sets the StartTime.</summary>
        /// <value>The StartTime.</value>
        public DateTime? StartTime { get; set; }

        /// <summary>Gets or sets the EndTime.</summary>
        /// <value>The EndTime.</value>
        public DateTime? EndTime { get; set; }
    }
}
