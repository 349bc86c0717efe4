using System.Collections.Generic;
using System.Xml.Linq;
using Obbevan.eApp.Extensions;
using Obbevan.eApp.Services.Rest;

namespace Obbevan.eApp.Entities
{
    /// <summary>
    /// Represents a single Document Module
    /// </summary>
    public class DocumentModule
    {
        /// <summary>
        /// The name of the Document Module.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// The Documents in the Document Module.
        /// </summary>
        public IList<Document> Documents { get; set; }
        /// <summary>
        /// Parses an XElement instance and returns a Document Module instance.
        /// </summary>
        /// <param name="xContainer">The XElement instance which represents a Document Module.</param>
        /// <returns>A Document Module instance.</returns>
        public static DocumentModule From(XContainer xContainer)
        {
            // Each child of a "docs" element becomes one Document.
            return new DocumentModule
            {
                Name = BaseService.GetElementValue(xContainer, "name", true),
                Documents = xContainer.Elements("docs").Elements().ToDocumentsList()
            };
        }
    }
}
