/*
 * Record with a numeric id, a temporary string id, an eguid and string values keyed by field.
 */
using System.Collections.Generic;

namespace Obbevan.eApp.Entities
{
	public class MobappRecord
    {
        public int Id { get; set; }
        public string TempId { get; set; }
		public string eguid { get; set; }
		public IDictionary<string, string> Values { get; set; }
	}
}
