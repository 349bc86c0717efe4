using System.Xml.Linq;
using Obbevan.eApp.Services.Rest;

namespace Obbevan.eApp.Extensions
{
    public static class XElementExtensions
    {
        /// <summary>
        /// The text of the named child, as BaseService.GetElementValue reads it.
        /// </summary>
        public static string GetElementValue(this XElement root, string elementName, bool throwIfNotFound = true)
        {
            return BaseService.GetElementValue(root, elementName, throwIfNotFound);
        }
    }
}
