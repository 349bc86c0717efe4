/*
 * Plain id and name pair for a survey parent.
 */
namespace Obbevan.eApp.Entities
{
	public class SurveyParent
	{
		public int Id { get; set; }

		public string Name { get; set; }
	}
}
