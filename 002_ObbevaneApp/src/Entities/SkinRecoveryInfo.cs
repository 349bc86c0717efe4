/*
 * Typed form of the skin state in RecoveryDTO, with the action as SkinAction and the report-record
 * flag as a bool.
 */
using System;

namespace Obbevan.eApp.Entities
{
	public class SkinRecoveryInfo
	{
		public SkinAction Action { get; set; }

		public int AppId { get; set; }

		public bool IsReportRecord { get; set; }

		public int SelectedId { get; set; }

		public string SkinFieldId { get; set; }

		public int SkinId { get; set; }
	}
}
