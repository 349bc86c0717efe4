/*
 * Plain data holders: a named filter setting, and a date variant with optional start and end
 * dates.
 */
using System;

namespace Obbevan.eApp.Mobile.UI.Apps
{
	public abstract class ReportFilterSetting
	{
		#region properties
		public string Name { get; set; }
		#endregion
	}

	public class ReportDateFilterSetting : ReportFilterSetting
	{
		#region properties
		public DateTime? EndDate { get; set; }

		public DateTime? StartDate { get; set; }
		#endregion
	}
}
