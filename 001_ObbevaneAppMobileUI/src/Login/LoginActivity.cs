/*
 * Launcher activity that opens the app on the login layout; NoHistory keeps it off the back stack
 * once the user leaves it.
 */
using Android.App;
using Android.OS;
using Obbevan.eApp.Mobile.UI.Common;

namespace Obbevan.eApp.Mobile.UI.Login
{
    [Activity(MainLauncher = true, NoHistory = true, Theme = "@style/Theme.eApp.Login")]
    public class LoginActivity : BaseActivity
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.activity_login);
        }
    }
}
