using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.OS;
using Obbevan.eApp.Entities;
using Obbevan.eApp.Mobile.UI.Common;
using Obbevan.eApp.Mobile.UI.Home;

namespace Obbevan.eApp.Mobile.UI.Apps
{
    /// <summary>
    /// Scans a code and shows the record that it names, hosting ScanFragment. The scan definition
    /// is the "Index" extra's entry among the first quick action's scan codes.
    /// </summary>
    [Activity(Theme = "@style/Theme.eApp", ParentActivity = typeof(HomeActivity))]
    public class ScanActivity : ChildActivity
    {
        public List<QuickAction> QuickActions;
        public int Index;
        public IEnumerable<Skin> Skins;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            // Read before the layout makes the fragment, which takes them in its OnCreate.
            QuickActions = DrawerActivity.AppBuilders.Item3.ToList();
            Skins = DrawerActivity.AppBuilders.Item2;
            Index = Intent.GetIntExtra("Index", 0);
            InflateMainView(Resource.Layout.activity_scan);
            Title = QuickActions[0].QaScanCodes[Index].NAME;
        }
    }
}
