/*
 * Groups a skin with its owner, reference and relationship item lists, each held in a dictionary
 * keyed by string.
 */
using System.Collections.Generic;

namespace Obbevan.eApp.Entities
{
	public class SkinTuple
	{
		public IDictionary<string, IList<OwnerItem>> OwnerItems { get; set; }

		public IDictionary<string, IList<ReferenceItem>> ReferenceItems { get; set; }

		public IDictionary<string, IList<RelationshipItem>> RelationshipItems { get; set; }

		public Skin Skin { get; set; }
	}
}
