using SQLite;

namespace Obbevan.eApp.Models {
    /// <summary>
    /// Raw report XML stored per report id.
    /// </summary>
    public class ReportsXML {
        /// <summary>Gets or sets the Id.</summary>
        /// <value>The Id.</value>
        [PrimaryKey]
        public int
        Id { get; set; }

        /// <summary>Gets or sets the XML.</summary>
        /// <value>The XML.</value>
        public string
        XML { get; set; }
    }
}
