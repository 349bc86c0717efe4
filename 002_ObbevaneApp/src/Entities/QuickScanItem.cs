/*
 * Immutable id and module-id pair, built directly or read from the Id and ModuleId children of an
 * XElement.
 */
using System;
using System.Xml.Linq;

namespace Obbevan.eApp.Entities
{
    public class QuickScanItem
    {
        public QuickScanItem(String id, String moduleId)
        {
            Id = id;
            ModuleId = moduleId;
        }

        public string Id { get; private set; }
        public string ModuleId { get; private set; }

        public static QuickScanItem From(XElement outerElement)
        {
            // Element returns null for a missing child, so a missing Id or ModuleId throws a
            // NullReferenceException here.
            var id = outerElement.Element("Id").Value;
            var moduleId = outerElement.Element("ModuleId").Value;
            return new QuickScanItem(id, moduleId);
        }

    }
}
