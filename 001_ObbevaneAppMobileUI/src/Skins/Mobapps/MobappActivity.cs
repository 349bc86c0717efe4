using System.Collections.Generic;
using Android.App;
using Android.OS;
using Obbevan.eApp.Mobile.UI.Common;
using Obbevan.eApp.Mobile.UI.Home;

namespace Obbevan.eApp.Mobile.UI.Skins.Mobapps
{
    /// <summary>
    /// A mobile-app form. Opened from a report's row ("isReport") it hosts ReportMobappFragment,
    /// which steps through the report's records; otherwise MobappFragment, which reads the records
    /// from the intent when the starter passed some ("recordIds") and starts with a new record when
    /// it did not. The fragments read the other extras themselves.
    /// </summary>
    [Activity(Theme = "@style/Theme.eApp", ParentActivity = typeof(HomeActivity))]
    public class MobappActivity : ChildActivity
    {
        private const string FormTag = "mobappForm";

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            InflateMainView(Resource.Layout.activity_mobapp);

            if (SupportFragmentManager.FindFragmentByTag(FormTag) != null)
            {
                return;
            }

            BaseMobappFragment form;
            if (Intent.GetBooleanExtra("isReport", false))
            {
                // The home screen reopens a report's record after a crash by its id alone, while
                // ReportMobappFragment reads the report's records from "recordIds".
                if (Intent.GetStringExtra("recordIds") == null)
                {
                    Intent.PutExtra("recordIds", Parameter.Serialize(new List<int> { Intent.GetIntExtra("selectedId", 0) }));
                }

                form = new ReportMobappFragment();
            }
            else
            {
                form = new MobappFragment(Intent.GetStringExtra("recordIds") != null);
            }

            SupportFragmentManager.BeginTransaction().Replace(Resource.Id.mobappContent, form, FormTag).Commit();
        }

        /// <summary>
        /// The form decides how to leave: it drops its crash-recovery backup, after asking when
        /// changes would be lost.
        /// </summary>
        public override void OnBackPressed()
        {
            if (SupportFragmentManager.FindFragmentByTag(FormTag) is BaseMobappFragment form)
            {
                form.Close();
            }
            else
            {
                base.OnBackPressed();
            }
        }
    }
}
