/*
 * Opens a report screen under the home screen: it reads the report and app ids and a title from
 * the launching intent's string extras, then inflates the report layout.
 */
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;
using Android.OS;
using Obbevan.eApp.Entities;
using Obbevan.eApp.Mobile.UI.Common;
using Obbevan.eApp.Mobile.UI.Home;

namespace Obbevan.eApp.Mobile.UI.Apps {

	[Activity(Theme = "@style/Theme.eApp", ParentActivity = typeof(HomeActivity))]
	public class ReportActivity : ChildActivity {

		public int ReportId;
		public int AppId;
		public string ReportTitle;

		protected override void OnCreate(Bundle bundle) {
			base.OnCreate(bundle);
			// The ids arrive as strings, so a missing or non-numeric extra throws here and the
			// activity is not created.
			ReportId = int.Parse(Intent.GetStringExtra("reportId"));
			AppId = int.Parse(Intent.GetStringExtra("appId"));
			ReportTitle = Intent.GetStringExtra("appName");
			InflateMainView(Resource.Layout.activity_report);
			Title = "Quick Report";
		}
	}
}
