using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.OS;
using Android.Support.Design.Widget;
using Android.Support.V4.Widget;
using Android.Support.V7.App;
using Android.Views;
using Obbevan.eApp.Entities;
using Obbevan.eApp.Mobile.UI.Apps;
using Obbevan.eApp.Mobile.UI.Home;
using Obbevan.eApp.Mobile.UI.Login;
using Obbevan.eApp.Mobile.UI.Skins.Mobapps;
using Obbevan.eApp.Mobile.UI.Skins.Surveys;
using static Android.Support.Design.Widget.NavigationView;

namespace Obbevan.eApp.Mobile.UI.Common
{
    /// <summary>
    /// Base for screens with the navigation drawer: its content goes in flContent. Besides home and
    /// sign out, the drawer lists the quick actions of the first app builder's quick action: code
    /// scans (group 1), new records (group 2) and new reports (group 3).
    /// </summary>
    public abstract class DrawerActivity : BaseActivity
    {
        private const int ScanGroup = 1;
        private const int RecordGroup = 2;
        private const int ReportGroup = 3;

        private DrawerLayout _drawerLayout;
        private HomeFragment _homeFragment;

        /// <summary>
        /// Set when a user signs in; the first drawer screen afterwards drops what the previous
        /// user's app builders left in AppBuilders.
        /// </summary>
        public static bool FirstTime { get; set; }

        /// <summary>
        /// The apps, skins and quick actions that the home screen loaded last.
        /// </summary>
        public static Tuple<IList<AppInfo>, IList<Skin>, IList<QuickAction>> AppBuilders { get; set; }

        protected NavigationView NavigationView { get; private set; }

        protected ActionBarDrawerToggle DrawerToggle { get; private set; }

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.activity_drawer);

            if (FirstTime)
            {
                FirstTime = false;
                AppBuilders = null;
            }

            _drawerLayout = FindViewById<DrawerLayout>(Resource.Id.drawerLayout);
            NavigationView = FindViewById<NavigationView>(Resource.Id.navigationView);
            NavigationView.NavigationItemSelected += OnNavigationItemSelected;
            DrawerToggle = new ActionBarDrawerToggle(this, _drawerLayout, Resource.String.drawer_open, Resource.String.drawer_close);
        }

        public NavigationView GetNavView()
        {
            return NavigationView;
        }

        /// <summary>
        /// Lists the quick actions of AppBuilders in the drawer. The home fragment's services load a
        /// form's app when one of its entries opens a new record.
        /// </summary>
        public void SetNav(HomeFragment homeFragment)
        {
            _homeFragment = homeFragment;
            var menu = NavigationView.Menu;
            menu.RemoveGroup(ScanGroup);
            menu.RemoveGroup(RecordGroup);
            menu.RemoveGroup(ReportGroup);

            var quickAction = AppBuilders.Item3[0];
            var scanCodes = quickAction.QaScanCodes ?? new List<QuickAction.QAScanQRCode>();
            for (var i = 0; i < scanCodes.Count; i++)
            {
                menu.Add(ScanGroup, Resource.Id.nav_scan, i, scanCodes[i].SCANBUTTONLABEL ?? scanCodes[i].NAME);
            }

            var newRecords = quickAction.NEWRECORDDEFINITIONS ?? new List<QuickAction.NewRecordDefinition>();
            for (var i = 0; i < newRecords.Count; i++)
            {
                var skin = AppBuilders.Item2.FirstOrDefault(s => s.Id == newRecords[i].SKINID);
                menu.Add(RecordGroup, Resource.Id.nav_record, i, string.Format(GetString(Resource.String.nav_new_record), skin?.Name));
            }

            var newReports = quickAction.NEWREPORTDEFINITIONS ?? new List<QuickAction.NewReportDefinition>();
            for (var i = 0; i < newReports.Count; i++)
            {
                menu.Add(ReportGroup, Resource.Id.nav_report, i, newReports[i].REPORTNAME);
            }
        }

        /// <summary>
        /// Screens that edit a record take the drawer away, so the user leaves them by saving or
        /// going back.
        /// </summary>
        public void RemoveSettings()
        {
            NavigationView.Visibility = ViewStates.Gone;
        }

        protected virtual async void OnNavigationItemSelected(object sender, NavigationItemSelectedEventArgs e)
        {
            _drawerLayout.CloseDrawers();
            var item = e.MenuItem;

            switch (item.GroupId)
            {
                case ScanGroup:
                    StartActivity(new Intent(this, typeof(ScanActivity)).PutExtra("Index", item.Order));
                    return;
                case RecordGroup:
                    var definition = AppBuilders.Item3[0].NEWRECORDDEFINITIONS[item.Order];
                    var skin = AppBuilders.Item2.SingleOrDefault(s => s.Id == definition.SKINID);
                    if (skin == null)
                    {
                        return;
                    }

                    var intent = skin is Survey
                        ? new Intent(this, typeof(SurveyActivity)).PutExtra("action", (int)SkinAction.Create).PutExtra("selectedId", 0)
                        : new Intent(this, typeof(MobappActivity));
                    await new DataAssist(this, _homeFragment.AppProvider, _homeFragment.AppService).LoadAppIfNeeded(definition.APPID, skin.Id);
                    StartActivity(intent.PutExtra("appId", definition.APPID).PutExtra("skin", Parameter.Serialize(skin)));
                    return;
                case ReportGroup:
                    var report = AppBuilders.Item3[0].NEWREPORTDEFINITIONS[item.Order];
                    StartActivity(new Intent(this, typeof(ReportActivity))
                        .PutExtra("reportId", report.REPORTID.ToString())
                        .PutExtra("appId", report.APPID.ToString())
                        .PutExtra("appName", report.REPORTNAME));
                    return;
            }

            if (item.ItemId == Resource.Id.nav_exit)
            {
                // The sign-in screen signs the user out and offers their name again.
                StartActivity(new Intent(this, typeof(LoginActivity)).PutExtra("logout", true));
                Finish();
            }
        }
    }
}
