using Android.App;
using Android.OS;
using Obbevan.eApp.Mobile.UI.Common;
using Obbevan.eApp.Mobile.UI.Home;

namespace Obbevan.eApp.Mobile.UI.Apps
{
    /// <summary>
    /// An app's dashboard and reports, hosting AppFragment, which reads the "appId" and
    /// "showDashboard" extras itself; the title is the "appName" extra.
    /// </summary>
    [Activity(Theme = "@style/Theme.eApp", ParentActivity = typeof(HomeActivity))]
    public class AppActivity : ChildActivity
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            Title = Intent.GetStringExtra("appName");
            InflateMainView(Resource.Layout.activity_app);
        }
    }
}
