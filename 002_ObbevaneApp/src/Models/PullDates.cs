using SQLite;

namespace Obbevan.eApp.Models {
    /// <summary>Local persistence of Pull DateTime for improved performance.</summary>
    public class PullDates {
        /// <summary>Gets or sets the Id.</summary>
        /// <value>The id.</value>
        [PrimaryKey]
        public int
        Id { get; set; }

        /// <summary>Gets or sets the DataObject.</summary>
        /// <value>The DataObject.</value>
        public string
        DataObject { get; set; }

        /// <summary>Gets or sets the LastPull.</summary>
        /// <value>The LastPull.</value>
        public string
        LastPull { get; set; }
    }
}
