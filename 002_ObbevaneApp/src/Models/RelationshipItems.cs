using System.Collections.Generic;

namespace Obbevan.eApp.Models {
    /// <summary>
    /// One batch of relationship items along with the total row count and the dependency details.
    /// </summary>
    public class RelationshipItems {
        /// <summary>Gets or sets the TotalRows.</summary>
        /// <value>The TotalRows.</value>
        public int
        TotalRows { get; set; }

        /// <summary>Gets or sets the IsDependerField.</summary>
        /// <value>The IsDependerField.</value>
        public bool
        IsDependerField { get; set; }

        /// <summary>Gets or sets the DependentField.</summary>
        /// <value>The DependentField.</value>
        public string
        DependentField { get; set; }

        /// <summary>
        /// Stored as an IEnumerable, so it may be evaluated lazily.
        /// </summary>
        public IEnumerable<string> Items { get; set; }
    }
}
