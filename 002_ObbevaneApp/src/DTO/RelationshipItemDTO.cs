/*
 * Flat id, name and extra-text triple for one relationship entry.
 */
namespace Obbevan.eApp.DTO
{
	public class RelationshipItemDTO
	{
		public int Id { get; set; }

		public string Name { get; set; }

		public string Extra { get; set; }
	}
}
