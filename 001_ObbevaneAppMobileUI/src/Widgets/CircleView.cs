using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Views;

namespace Obbevan.eApp.Mobile.UI.Widgets
{
    /// <summary>
    /// A small filled circle whose colour tells a row's status (pending, cached or neither); it can
    /// be tapped to cache the row.
    /// </summary>
    public class CircleView : View
    {
        public CircleView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public Color FillColor { get; set; }
    }
}
