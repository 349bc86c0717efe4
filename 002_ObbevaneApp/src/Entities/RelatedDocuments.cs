/*
 * Holds document modules and flattens all their documents into one materialized list. Null
 * modules, modules whose Documents is null, and a null module list all yield nothing rather than
 * an error.
 */
using System.Collections.Generic;
using System.Linq;

namespace Obbevan.eApp.Entities
{
	public class RelatedDocuments
	{
		public IList<DocumentModule> DocumentModules { get; set; }
		public string XMLDocModules { get; set; }

		public IEnumerable<Document> GetAllRelatedDocuments()
		{
			if (DocumentModules != null)
			{
				return DocumentModules.Where(d => d != null && d.Documents != null).SelectMany(d => d.Documents).ToList();
			}
			else
			{
				return new List<Document>();
			}
		}

	   
	}
}
