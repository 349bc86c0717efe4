namespace Obbevan.eApp.Mobile.UI.Common
{
    /// <summary>
    /// Base for screens opened from the home screen, which they return to.
    /// </summary>
    public abstract class ChildActivity : BaseActivity
    {
        /// <summary>
        /// Shows the screen's layout, which hosts its fragment.
        /// </summary>
        protected void InflateMainView(int layoutResID)
        {
            SetContentView(layoutResID);
        }
    }
}
