/*
 * Name list round-tripped through a '·'-separated string, e.g. "A·B" gives two items and joins
 * back to "A·B". An empty string parses to one item with an empty name, and joining needs at least
 * one item because Aggregate without a seed throws on an empty sequence.
 */
using System.Linq;
using System.Collections.Generic;
using System;

namespace Obbevan.eApp.Entities
{
    public class SiloItem
    {
        public string Name { get; set; }

        public static IList<SiloItem> ParseToListFromXml(string raw)
        {
            return raw.Split('·').Select(x => new SiloItem { Name = x }).ToList();
        }

        public static string ToParsableString(IList<SiloItem> items)
        {
            return items.Select(v => v.Name).Aggregate((a, c) => a + "·" + c);
        }
    }
}
