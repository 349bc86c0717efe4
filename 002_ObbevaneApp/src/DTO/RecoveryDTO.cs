/*
 * Flat counterpart of SkinRecoveryInfo that holds SkinAction and IsreportRecord as integers and
 * adds a Data string.
 */
namespace Obbevan.eApp.DTO
{
	public class RecoveryDTO
	{
		public int AppId { get; set; }
		public int SkinId { get; set; }
		public int SkinAction { get; set; }
		public string SkinFieldId { get; set; }
		public int SelectedId { get; set; }
		public int IsreportRecord { get; set; }
		public string Data { get; set; }
	}
}
