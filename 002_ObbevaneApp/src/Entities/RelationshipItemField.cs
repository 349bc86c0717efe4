/*
 * Plain title and value pair for one relationship item field.
 */
namespace Obbevan.eApp.Entities
{
	public class RelationshipItemField
	{
		public string Title { get; set; }

		public string Value { get; set; }
	}
}
