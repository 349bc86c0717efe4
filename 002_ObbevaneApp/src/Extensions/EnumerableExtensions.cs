/*
 * Turns XML document elements into Document objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obbevan.eApp.Entities;
using Obbevan.eApp.Services.Rest;

namespace Obbevan.eApp.Extensions
{
    public static class EnumerableExtensions
    {
        public static List<Document> ToDocumentsList(this IEnumerable<System.Xml.Linq.XElement> source)
        {
            // Each element's system_filename becomes the URL. Its user_filename is percent-decoded
            // into Name, so "My%20File.pdf" becomes "My File.pdf".
            return source.Select(e => new Document
            {
                URL = BaseService.GetElementValue(e, "system_filename", true),
                Name = Uri.UnescapeDataString(BaseService.GetElementValue(e, "user_filename", true))
            }).ToList();
        }
    }
}
