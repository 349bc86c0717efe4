using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Views;

namespace Obbevan.eApp.Mobile.UI.Widgets
{
    /// <summary>
    /// A ring that fills clockwise with the progress, with a label in its middle: the home screen's
    /// overall sync ring and the dashboard's gauges.
    /// </summary>
    public class RadialProgressView : View
    {
        public RadialProgressView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public string Label { get; set; }

        /// <summary>
        /// The label's text size in pixels; 20dp unless the app sets another.
        /// </summary>
        public float LabelSize { get; set; } = TypedValue.ApplyDimension(ComplexUnitType.Dip, 20, Android.Content.Res.Resources.System.DisplayMetrics);

        public Color ProgressColor { get; set; }

        /// <summary>
        /// The filled share of the ring, from 0 to 1.
        /// </summary>
        public float Progress { get; set; }
    }
}
