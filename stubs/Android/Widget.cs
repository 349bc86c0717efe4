// Stand-in for Android, written for this app: the framework widgets, list adapters, the list popup
// and toasts. Widgets keep their state for the device's screen; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.StandIn;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;

namespace Android.Widget
{
    /// <summary>
    /// Widgets keep their text, check state, values and drawables in fields for the device to read.
    /// TextView raises TextChanged on every set, CompoundButton toggles itself on its own click,
    /// and ListPopupWindow rebuilds its rows whenever the BaseAdapter it holds reports changed
    /// data.
    /// </summary>
    public class TextView : View
    {
        private string _text = string.Empty;

        public TextView(Context context) : base(context)
        {
        }

        public TextView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public TextView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
        }

        protected TextView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public event EventHandler<TextChangedEventArgs> TextChanged;

        public event EventHandler<EditorActionEventArgs> EditorAction;

        /// <summary>
        /// Setting the text, by the app or by the user, tells the text watchers, as on a phone.
        /// </summary>
        public string Text
        {
            get => _text;
            set
            {
                var before = _text;
                _text = value ?? string.Empty;
                TextChanged?.Invoke(this, new TextChangedEventArgs(_text, 0, before.Length, _text.Length));
            }
        }

        public string Hint { get; set; }

        /// <summary>
        /// A password field, whose text the screen hides.
        /// </summary>
        internal bool IsPassword { get; private set; }

        /// <summary>
        /// The text size in pixels: 14sp unless the layout or the app sets another.
        /// </summary>
        public float TextSize { get; private set; } = 14 * Android.Content.Res.Resources.System.DisplayMetrics.ScaledDensity;

        public void SetText(int resid) => Text = Context.GetString(resid);

        public void SetText(Java.Lang.ICharSequence text, BufferType type) => Text = text?.ToString();

        public void SetTextSize(ComplexUnitType unit, float size) => TextSize = TypedValue.ApplyDimension(unit, size, Resources.DisplayMetrics);

        /// <summary>
        /// The keyboard's action key (Done, Next, …) pressed while this view has the focus.
        /// </summary>
        internal void OnEditorAction(ImeAction action) => EditorAction?.Invoke(this, new EditorActionEventArgs(false, action));

        internal override void Apply(XElement element)
        {
            base.Apply(element);
            var text = (string)element.Attribute(ResourceTable.AndroidNs + "text");
            if (text != null)
            {
                _text = ResourceTable.Text(text);
            }

            Hint = ResourceTable.Text((string)element.Attribute(ResourceTable.AndroidNs + "hint"));
            IsPassword = ((string)element.Attribute(ResourceTable.AndroidNs + "inputType") ?? string.Empty).Contains("Password");
        }

        public enum BufferType
        {
            Normal = 0,
            Spannable = 1,
            Editable = 2,
        }

        public class EditorActionEventArgs : EventArgs
        {
            public EditorActionEventArgs(bool handled, ImeAction actionId)
            {
                Handled = handled;
                ActionId = actionId;
            }

            public bool Handled { get; set; }

            public ImeAction ActionId { get; }
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
        }

        public EditText(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context)
        {
        }

        public Button(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        /// <summary>
        /// The drawables beside the text: left, top, right and bottom.
        /// </summary>
        public Drawable[] CompoundDrawables { get; private set; } = new Drawable[4];

        /// <summary>
        /// In Android this method and CompoundDrawables belong to TextView, so every text view has
        /// them; in this stub only buttons do.
        /// </summary>
        public void SetCompoundDrawablesWithIntrinsicBounds(Drawable left, Drawable top, Drawable right, Drawable bottom)
        {
            CompoundDrawables = new[] { left, top, right, bottom };
        }
    }

    /// <summary>
    /// A button with two states. A tap flips the state before the click listeners hear of it, as
    /// on a phone; every change of state, by a tap or by the app, tells the change listeners.
    /// </summary>
    public class CompoundButton : Button
    {
        private bool _checked;

        public CompoundButton(Context context) : base(context)
        {
            Click += (sender, e) => Toggle();
        }

        public CompoundButton(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            Click += (sender, e) => Toggle();
        }

        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        public bool Checked
        {
            get => _checked;
            set
            {
                if (_checked == value)
                {
                    return;
                }

                _checked = value;
                CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
            }
        }

        public void Toggle() => Checked = !Checked;

        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(bool isChecked)
            {
                IsChecked = isChecked;
            }

            public bool IsChecked { get; }
        }
    }

    public class Switch : CompoundButton
    {
        public Switch(Context context) : base(context)
        {
        }

        public Switch(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context)
        {
        }

        public ImageView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public Bitmap Bitmap { get; private set; }

        public Color? ColorFilter { get; private set; }

        public void SetImageBitmap(Bitmap bm) => Bitmap = bm;

        public void SetColorFilter(Color color) => ColorFilter = color;
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context)
        {
        }

        public ImageButton(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }

    public class ProgressBar : View
    {
        public ProgressBar(Context context) : base(context)
        {
        }

        public ProgressBar(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public int Max { get; set; } = 100;

        public int Progress { get; set; }

        /// <summary>
        /// Set for a bar that shows how far along it is; a spinner otherwise.
        /// </summary>
        public bool Horizontal { get; private set; }

        /// <summary>
        /// A bar draws its background, its secondary progress and its progress as three layers.
        /// </summary>
        public Drawable ProgressDrawable { get; } = new LayerDrawable(new Drawable("background"), new Drawable("secondaryProgress"), new Drawable("progress"));

        internal override void Apply(XElement element)
        {
            base.Apply(element);
            Horizontal = ((string)element.Attribute("style") ?? string.Empty).Contains("Horizontal");
            Max = (int?)element.Attribute(ResourceTable.AndroidNs + "max") ?? Max;
        }
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context)
        {
        }

        public LinearLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public float WeightSum { get; set; }

        internal override ViewGroup.LayoutParams GenerateLayoutParams(int width, int height) => new LayoutParams(width, height);

        public new class LayoutParams : ViewGroup.MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height)
            {
            }

            public LayoutParams(int width, int height, float weight) : base(width, height)
            {
                Weight = weight;
            }

            public float Weight { get; set; }
        }
    }

    public class RelativeLayout : ViewGroup
    {
        public RelativeLayout(Context context) : base(context)
        {
        }

        public RelativeLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }

    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context)
        {
        }

        public FrameLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }

    public class ScrollView : FrameLayout
    {
        public ScrollView(Context context) : base(context)
        {
        }

        public ScrollView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }

    public class NumberPicker : LinearLayout
    {
        public NumberPicker(Context context) : base(context)
        {
        }

        public NumberPicker(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public int MinValue { get; set; }

        public int MaxValue { get; set; }

        public bool WrapSelectorWheel { get; set; }

        /// <summary>
        /// This stub stores Value as given, even outside MinValue to MaxValue. Android clamps it to
        /// that range, or wraps it to the other end when WrapSelectorWheel is on.
        /// </summary>
        public int Value { get; set; }
    }

    public enum ToastLength
    {
        Short = 0,
        Long = 1,
    }

    /// <summary>
    /// A toast is kept by the phone from the moment that it is shown, so the device lists it even
    /// when it is cancelled before the next screen.
    /// </summary>
    public class Toast : Java.Lang.Object
    {
        private readonly string _text;

        private Toast(string text)
        {
            _text = text;
        }

        /// <summary>
        /// This stub ignores the context and the duration; on Android the duration decides how long
        /// the toast stays up.
        /// </summary>
        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text);

        public static Toast MakeText(Context context, int resId, ToastLength duration) => new Toast(context.GetString(resId));

        public void Show() => Os.ShowToast(_text);

        public void Cancel()
        {
        }
    }

    public interface IListAdapter
    {
        int Count { get; }

        bool IsEnabled(int position);

        View GetView(int position, View convertView, ViewGroup parent);
    }

    public abstract class BaseAdapter : Java.Lang.Object, IListAdapter
    {
        internal event EventHandler DataSetChanged;

        public abstract int Count { get; }

        public virtual int ViewTypeCount => 1;

        public virtual int GetItemViewType(int position) => 0;

        public virtual bool IsEnabled(int position) => true;

        public abstract long GetItemId(int position);

        public abstract View GetView(int position, View convertView, ViewGroup parent);

        public void NotifyDataSetChanged() => DataSetChanged?.Invoke(this, EventArgs.Empty);
    }

    public abstract class BaseAdapter<T> : BaseAdapter
    {
        public abstract T this[int position] { get; }
    }

    public class AdapterView : ViewGroup
    {
        public AdapterView(Context context) : base(context)
        {
        }

        public class ItemClickEventArgs : EventArgs
        {
            /// <summary>
            /// The parent argument is dropped, and these args have no Parent property, unlike
            /// Xamarin.Android, whose item click args carry the parent.
            /// </summary>
            public ItemClickEventArgs(AdapterView parent, View view, int position, long id)
            {
                View = view;
                Position = position;
                Id = id;
            }

            public View View { get; }

            public int Position { get; }

            public long Id { get; }
        }
    }

    /// <summary>
    /// A popup list anchored to a view. Its rows are the adapter's views, made again whenever the
    /// adapter's data changes; the device taps a row by its text.
    /// </summary>
    public class ListPopupWindow : Java.Lang.Object
    {
        private IListAdapter _adapter;
        private List<View> _rows = new List<View>();

        public ListPopupWindow(Context context)
        {
            Context = context;
        }

        public event EventHandler<AdapterView.ItemClickEventArgs> ItemClick;

        public Context Context { get; }

        public bool Modal { get; set; }

        public bool IsShowing { get; private set; }

        public View AnchorView { get; set; }

        public int HorizontalOffset { get; set; }

        public int VerticalOffset { get; set; }

        public int Height { get; set; }

        public IReadOnlyList<View> Rows => _rows;

        public void SetAdapter(IListAdapter adapter)
        {
            if (_adapter is BaseAdapter old)
            {
                old.DataSetChanged -= OnDataSetChanged;
            }

            _adapter = adapter;
            if (adapter is BaseAdapter added)
            {
                added.DataSetChanged += OnDataSetChanged;
            }
        }

        /// <summary>
        /// This stub ignores the width, while Android sizes the popup's list to it.
        /// </summary>
        public void SetContentWidth(int width)
        {
        }

        public void Show()
        {
            IsShowing = true;
            MakeRows();
            Os.ShowWindow(this);
        }

        public void Dismiss()
        {
            IsShowing = false;
            Os.RemoveWindow(this);
        }

        /// <summary>
        /// A tap on a row; rows that the adapter disables take no taps.
        /// </summary>
        internal void Click(int position)
        {
            if (_adapter.IsEnabled(position))
            {
                // The id passed here is the row position, where Android passes the adapter's
                // GetItemId for that row.
                ItemClick?.Invoke(this, new AdapterView.ItemClickEventArgs(null, _rows[position], position, position));
            }
        }

        private void OnDataSetChanged(object sender, EventArgs e)
        {
            if (IsShowing)
            {
                MakeRows();
            }
        }

        private void MakeRows()
        {
            var rows = new List<View>();
            for (var position = 0; position < _adapter.Count; position++)
            {
                // Each row is a fresh view, with no recycled view and no parent, where Android
                // passes both to GetView.
                rows.Add(_adapter.GetView(position, null, null));
            }

            _rows = rows;
            Os.RequestLayout();
        }
    }
}
