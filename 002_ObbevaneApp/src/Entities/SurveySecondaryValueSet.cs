/*
 * One set of secondary field values; ValueDictionary starts empty, so entries can be added
 * directly.
 */
using System.Collections.Generic;

namespace Obbevan.eApp.Entities
{
	public class SurveySecondaryValueSet
	{
		public int Id { get; set; }

		public string TempId { get; set; }

		public IDictionary<string, string> ValueDictionary { get; set; } = new Dictionary<string, string>();
	}
}
