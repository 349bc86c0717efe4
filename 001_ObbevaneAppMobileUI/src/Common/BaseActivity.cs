/*
 * Injects any properties of each derived activity that are still unset, from the application's
 * Autofac container, right after creation.
 */
using Android.OS;
using Android.Support.V7.App;
using Autofac;

namespace Obbevan.eApp.Mobile.UI.Common
{
    public abstract class BaseActivity : AppCompatActivity
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            ((MainApplication)Application).Container.InjectUnsetProperties(this);
        }
    }
}
