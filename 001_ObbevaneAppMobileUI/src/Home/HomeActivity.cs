/*
 * Hosts the home screen inside a drawer activity and keeps one fragment per drawer item, found by
 * a tag built from the item's id. OnCreate shows the selected item's fragment unless a tagged one
 * exists. A drawer selection of home detaches the current fragment and shows the new one. The id
 * is then stored so later lookups find it.
 */
using Android.Content;
using Android.Support.Design.Widget;
using Android.Support.V4.Widget;
using Obbevan.eApp.Mobile.UI.Common;
using System;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Support.V7.App;
using Android.Views;
using static Android.Support.Design.Widget.NavigationView;

namespace Obbevan.eApp.Mobile.UI.Home
{
    [Activity(Theme = "@style/Theme.eApp")]
    public class HomeActivity : DrawerActivity
    {
        const string FragmentTagPrefix = "HomeFragment";
        /// <summary>
        /// The drawer item whose fragment is current. It starts on home and is checked in the
        /// drawer menu at creation.
        /// </summary>
        int _selectedItemId = Resource.Id.nav_home;

        /// <summary>
        /// Static, so it keeps its value across activity instances. OnCreate sets it from the
        /// "FindOptionSelected" intent extra, or false when the extra is absent.
        /// </summary>
        public static bool UserSelectedFindFromOtherActivity { get; set; }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // The drawer toggle sees the item first, so the app bar icon opens or closes the
            // drawer; only items it leaves unhandled reach the base class.
            return DrawerToggle.OnOptionsItemSelected(item) || base.OnOptionsItemSelected(item);
        }

        protected override void OnCreate(Bundle bundle)
		{
            base.OnCreate(bundle);
            UserSelectedFindFromOtherActivity = Intent.GetBooleanExtra("FindOptionSelected", false);

            // Handle fragment
            if (FragmentManager.FindFragmentByTag(GetFragmentTag(_selectedItemId)) == null)
            {
				SetCurrentFragment(_selectedItemId);
            }
            
            NavigationView.Menu.FindItem(_selectedItemId).SetChecked(true);
		}

        protected override void OnPostCreate(Bundle savedInstanceState)
        {
            base.OnPostCreate(savedInstanceState);
            // Runs after state is restored, so the toggle icon matches whether the drawer is open.
            DrawerToggle.SyncState();
        }

        protected override void OnNavigationItemSelected(object sender, NavigationItemSelectedEventArgs e)
        {
            base.OnNavigationItemSelected(sender, e);
            // Only nav_home swaps fragments; nav_exit and other ids change nothing here but are
            // still recorded below.
            switch (e.MenuItem.ItemId)
			{
                case Resource.Id.nav_home:
					var fragment = FragmentManager.FindFragmentByTag(GetFragmentTag(_selectedItemId));
					if (fragment != null && !fragment.IsDetached)
					{
#pragma warning disable CS0618 // Type or member is obsolete
						FragmentManager.BeginTransaction().Detach(fragment).Commit();
#pragma warning restore CS0618 // Type or member is obsolete
					}
					SetCurrentFragment(e.MenuItem.ItemId);
					break;
                case Resource.Id.nav_exit:
					break;

            }
            
            _selectedItemId = e.MenuItem.ItemId;
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            // Forwards the results so Xamarin.Essentials permission requests can complete.
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
			base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
		}

		static string GetFragmentTag(int itemId)
		{
			// For example, item id 7 gives the tag "HomeFragment7".
			return FragmentTagPrefix + itemId.ToString();
		}

		static Type GetFragmentType(int itemId)
		{
			switch (itemId)
			{
				case Resource.Id.nav_home:
					return typeof(HomeFragment);    
			}

			// Any id other than nav_home gets null, so SetCurrentFragment needs an id mapped here.
			return null;
		}

		void SetCurrentFragment(int itemId)
		{
			// A fragment already holding this tag is reattached rather than recreated, keeping its
			// instance.
			var fragment = SupportFragmentManager.FindFragmentByTag(GetFragmentTag(itemId));
			if (fragment == null)
			{
                fragment = (Android.Support.V4.App.Fragment)Activator.CreateInstance(GetFragmentType(itemId));
#pragma warning disable CS0618 // Type or member is obsolete
				SupportFragmentManager.BeginTransaction().Replace(Resource.Id.flContent, fragment, GetFragmentTag(itemId)).Commit();
#pragma warning restore CS0618 // Type or member is obsolete
			}
			else
			{
#pragma warning disable CS0618 // Type or member is obsolete
                SupportFragmentManager.BeginTransaction().Attach(fragment).Commit();
#pragma warning restore CS0618 // Type or member is obsolete
			}
        }
    }
}
