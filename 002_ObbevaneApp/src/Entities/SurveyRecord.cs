/*
 * Holds a record's answers, its module field values by string key, and its related documents.
 */
using System.Collections.Generic;

namespace Obbevan.eApp.Entities
{
	public class SurveyRecord
	{
		public IList<SurveyAnswer> Answers { get; set; }

		public IDictionary<string, string> ModuleFieldValues { get; set; }

		public RelatedDocuments RelatedDocuments { get; set; }
	}
}
