using System;

namespace Obbevan.eApp.Models {
    /// <summary>
    /// Logged data entry with the dates it was added and completed; DateComplete stays null until
    /// completion.
    /// </summary>
    public class MobileDataLogger {
        /// <summary>Gets or sets the SystemId.</summary>
        /// <value>The SystemId.</value>
        public int
        SystemId { get; set; }

        /// <summary>Gets or sets the Account.</summary>
        /// <value>The Account.</value>
        public int
        Account { get; set; }

        /// <summary>Gets or sets the UserId.</summary>
        /// <value>The UserId.</value>
        public int
        UserId { get; set; }

        /// <summary>Gets or sets the PortalUserId.</summary>
        /// <value>The PortalUserId.</value>
        public int
        PortalUserId { get; set; }

        /// <summary>Gets or sets the RecId.</summary>
        /// <value>The RecId.</value>
        public string
        RecId { get; set; }

        /// <summary>Gets or sets the XData.</summary>
        /// <value>The XData.</value>
        public string
        XData { get; set; }

        /// <summary>Gets or sets the AddedDate.</summary>
        /// <value>The AddedDate.</value>
        public DateTime
        AddedDate { get; set; }

        /// <summary>Gets or sets the DateComplete.</summary>
        /// <value>The DateComplete.</value>
        public DateTime? DateComplete { get; set; }

        /// <summary>Gets or sets the ModuleId.</summary>
        /// <value>The ModuleId.</value>
        public int? ModuleId { get; set; }

        /// <summary>
        /// Null until a final record id exists.
        /// </summary>
        public int? FinalRecId { get; set; }
    }
}
