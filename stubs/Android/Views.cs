// Stand-in for Android, written for this app: views and view groups, the layout inflater that builds
// them from Resources/layout, options menus from Resources/menu, animations and the input method.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.StandIn;
using Android.Util;
using Android.Views.Animations;

namespace Android.Views
{
    public enum ViewStates
    {
        Visible = 0,
        Invisible = 4,
        Gone = 8,
    }

    public class View : Java.Lang.Object
    {
        public const int NoId = -1;

        /// <summary>
        /// Every view shares this one token, so WindowToken is never null here, while Android
        /// returns null for a view that is not attached to a window.
        /// </summary>
        private static readonly IBinder Token = new WindowToken();

        public View(Context context)
        {
            Context = context;
        }

        /// <summary>
        /// The attributes are ignored in this stub, unlike Android's View, which reads them in its
        /// constructor; the inflater sets the id, visibility, enabled state and layout size itself
        /// after constructing the view.
        /// </summary>
        public View(Context context, IAttributeSet attrs) : this(context)
        {
        }

        public View(Context context, IAttributeSet attrs, int defStyleAttr) : this(context)
        {
        }

        protected View(IntPtr javaReference, JniHandleOwnership transfer)
        {
            Context = Android.App.Application.Context;
        }

        public event EventHandler Click;

        public Context Context { get; }

        public Android.Content.Res.Resources Resources => Context.Resources;

        public int Id { get; set; } = NoId;

        public ViewGroup Parent { get; internal set; }

        public ViewStates Visibility { get; set; }

        public bool Enabled { get; set; } = true;

        public Java.Lang.Object Tag { get; set; }

        public float Alpha { get; set; } = 1f;

        public ViewGroup.LayoutParams LayoutParameters { get; set; }

        /// <summary>
        /// The background colour last set, for the screen to show; null for none.
        /// </summary>
        public Color? BackgroundColor { get; private set; }

        public Android.Views.Animations.Animation Animation { get; private set; }

        public IBinder WindowToken => Token;

        public int MeasuredWidth { get; private set; }

        public int MeasuredHeight { get; private set; }

        public int Height => MeasuredHeight;

        public int Width => MeasuredWidth;

        /// <summary>
        /// Right and Bottom equal the measured size, as if every view sat at the top-left of its
        /// parent; on Android they are edges relative to the parent, set by the layout pass.
        /// </summary>
        public int Right => MeasuredWidth;

        public int Bottom => MeasuredHeight;

        public virtual View FindViewById(int id) => Id == id ? this : null;

        public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);

        public bool PerformClick()
        {
            var click = Click;
            click?.Invoke(this, EventArgs.Empty);
            return click != null;
        }

        public void SetBackgroundColor(Color color)
        {
            BackgroundColor = color;
        }

        /// <summary>
        /// The resource id is ignored and the background colour is cleared in this stub, while
        /// Android loads that resource as the view's background.
        /// </summary>
        public void SetBackgroundResource(int resid)
        {
            BackgroundColor = null;
        }

        public void StartAnimation(Android.Views.Animations.Animation animation)
        {
            Animation = animation;
        }

        public void ClearAnimation()
        {
            Animation = null;
        }

        public void ClearFocus()
        {
            if (Context is Android.App.Activity activity && activity.CurrentFocus == this)
            {
                activity.CurrentFocus = null;
            }
        }

        /// <summary>
        /// This stub always writes (0, 0), while Android writes the view's actual position in its
        /// window.
        /// </summary>
        public void GetLocationInWindow(int[] location)
        {
            location[0] = 0;
            location[1] = 0;
        }

        /// <summary>
        /// The body is empty in this stub, so nothing scrolls, while Android moves the view's
        /// content to the given offset.
        /// </summary>
        public void ScrollTo(int x, int y)
        {
        }

        public void RequestLayout()
        {
            Os.RequestLayout();
        }

        public void Measure(int widthMeasureSpec, int heightMeasureSpec)
        {
            OnMeasure(widthMeasureSpec, heightMeasureSpec);
        }

        protected virtual void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            SetMeasuredDimension(MeasureSpec.GetSize(widthMeasureSpec), MeasureSpec.GetSize(heightMeasureSpec));
        }

        protected void SetMeasuredDimension(int measuredWidth, int measuredHeight)
        {
            MeasuredWidth = measuredWidth;
            MeasuredHeight = measuredHeight;
        }

        /// <summary>
        /// The layout pass: the view takes the width that it is given and the height that its
        /// layout parameters ask for.
        /// </summary>
        internal virtual void Layout(int width)
        {
            var height = LayoutParameters != null && LayoutParameters.Height > 0 ? LayoutParameters.Height : 0;
            Measure(MeasureSpec.MakeMeasureSpec(width, MeasureSpec.Exactly), MeasureSpec.MakeMeasureSpec(height, MeasureSpec.Unspecified));
        }

        /// <summary>
        /// The attributes of its layout element that a view applies to itself.
        /// </summary>
        internal virtual void Apply(XElement element)
        {
        }

        public static class MeasureSpec
        {
            public const int Unspecified = 0;
            public const int Exactly = 1 << 30;

            public static int MakeMeasureSpec(int size, int mode) => (size & 0x3FFFFFFF) | mode;

            public static int GetSize(int measureSpec) => measureSpec & 0x3FFFFFFF;
        }
    }

    public class ViewGroup : View
    {
        private readonly List<View> _children = new List<View>();

        public ViewGroup(Context context) : base(context)
        {
        }

        public ViewGroup(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public ViewGroup(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
        }

        protected ViewGroup(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public int ChildCount => _children.Count;

        public IReadOnlyList<View> Children => _children;

        public Android.Animation.LayoutTransition LayoutTransition { get; set; }

        public View GetChildAt(int index) => index >= 0 && index < _children.Count ? _children[index] : null;

        /// <summary>
        /// A child that already has a parent is moved here from its old parent, while Android
        /// throws an IllegalStateException for such a child.
        /// </summary>
        public void AddView(View child)
        {
            child.Parent?.RemoveView(child);
            child.Parent = this;
            _children.Add(child);
            Os.RequestLayout();
        }

        /// <summary>
        /// No layout is requested here, unlike RemoveView on Android, which also requests a new
        /// layout.
        /// </summary>
        public void RemoveView(View view)
        {
            if (_children.Remove(view))
            {
                view.Parent = null;
            }
        }

        public void RemoveAllViews()
        {
            foreach (var child in _children)
            {
                child.Parent = null;
            }

            _children.Clear();
            Os.RequestLayout();
        }

        /// <summary>
        /// This stub requests a layout through RemoveAllViews, unlike Android, where the InLayout
        /// variant skips that request.
        /// </summary>
        public void RemoveAllViewsInLayout() => RemoveAllViews();

        public override View FindViewById(int id)
        {
            if (Id == id)
            {
                return this;
            }

            foreach (var child in _children.ToList())
            {
                var found = child.FindViewById(id);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>
        /// The layout parameters that this group gives a child from its layout element.
        /// </summary>
        internal virtual LayoutParams GenerateLayoutParams(int width, int height) => new LayoutParams(width, height);

        internal override void Layout(int width)
        {
            base.Layout(width);
            foreach (var child in _children.ToList())
            {
                child.Layout(width);
            }
        }

        internal override void Apply(XElement element)
        {
            if ((string)element.Attribute(ResourceTable.AndroidNs + "animateLayoutChanges") == "true")
            {
                LayoutTransition = new Android.Animation.LayoutTransition();
            }
        }

        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1;
            public const int WrapContent = -2;

            public LayoutParams(int width, int height)
            {
                Width = width;
                Height = height;
            }

            public int Width { get; set; }

            public int Height { get; set; }
        }

        public class MarginLayoutParams : LayoutParams
        {
            public MarginLayoutParams(int width, int height) : base(width, height)
            {
            }
        }
    }

    public class LayoutInflater : Java.Lang.Object
    {
        private readonly Context _context;

        internal LayoutInflater(Context context)
        {
            _context = context;
        }

        public static LayoutInflater FromContext(Context context) => new LayoutInflater(context);

        public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);

        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            var element = ResourceTable.GetXml(resource).Root;
            // A merge layout returns root even when root is null or attachToRoot is false, while
            // Android throws an InflateException in those two cases.
            if (element.Name.LocalName == "merge")
            {
                CreateChildren(element, root);
                return root;
            }

            var view = CreateView(element, root);
            if (root != null && attachToRoot)
            {
                if (view != root)
                {
                    root.AddView(view);
                }

                return root;
            }

            return view;
        }

        private void CreateChildren(XElement element, ViewGroup parent)
        {
            foreach (var childElement in element.Elements())
            {
                var child = CreateView(childElement, parent);
                if (child != null && child != parent && child.Parent == null)
                {
                    parent.AddView(child);
                }
            }
        }

        /// <summary>
        /// Builds a view and its children from a layout element: framework and support widgets by
        /// their names, the app's own views by their full class names, fragments and includes.
        /// </summary>
        private View CreateView(XElement element, ViewGroup parent)
        {
            var name = element.Name.LocalName;
            var id = ResourceTable.IdOfReference((string)element.Attribute(ResourceTable.AndroidNs + "id"));
            if (name == "include")
            {
                var included = Inflate(ResourceTable.IdOfReference((string)element.Attribute("layout")), parent, false);
                if (id != 0)
                {
                    included.Id = id;
                }

                ApplyCommon(included, element, parent);
                return included;
            }

            if (name == "fragment")
            {
                var fragmentType = FindType((string)element.Attribute(ResourceTable.AndroidNs + "name") ?? (string)element.Attribute("class"));
                var fragment = (Android.Support.V4.App.Fragment)Activator.CreateInstance(fragmentType);
                var fragmentView = ((Android.App.Activity)_context).Fragments.AddFromLayout(fragment, id, parent);
                return fragmentView == parent ? null : fragmentView;
            }

            var type = FindType(name);
            var attrs = new AttributeSet(element);
            var ctor = type.GetConstructor(new[] { typeof(Context), typeof(IAttributeSet) });
            var view = ctor != null
                ? (View)ctor.Invoke(new object[] { _context, attrs })
                : (View)Activator.CreateInstance(type, _context);
            if (id != 0)
            {
                view.Id = id;
            }

            ApplyCommon(view, element, parent);
            view.Apply(element);
            if (view is ViewGroup group)
            {
                CreateChildren(element, group);
            }

            return view;
        }

        private static void ApplyCommon(View view, XElement element, ViewGroup parent)
        {
            var visibility = (string)element.Attribute(ResourceTable.AndroidNs + "visibility");
            if (visibility != null)
            {
                view.Visibility = visibility == "gone" ? ViewStates.Gone : visibility == "invisible" ? ViewStates.Invisible : ViewStates.Visible;
            }

            var enabled = (string)element.Attribute(ResourceTable.AndroidNs + "enabled");
            if (enabled != null)
            {
                view.Enabled = enabled == "true";
            }

            var width = Size((string)element.Attribute(ResourceTable.AndroidNs + "layout_width"));
            var height = Size((string)element.Attribute(ResourceTable.AndroidNs + "layout_height"));
            view.LayoutParameters = parent != null ? parent.GenerateLayoutParams(width, height) : new ViewGroup.LayoutParams(width, height);
        }

        private static int Size(string value)
        {
            switch (value)
            {
                case null:
                case "wrap_content":
                    return ViewGroup.LayoutParams.WrapContent;
                case "match_parent":
                case "fill_parent":
                    return ViewGroup.LayoutParams.MatchParent;
                default:
                    return (int)Math.Round(value.StartsWith("@") ? ResourceTable.GetDimension(ResourceTable.IdOfReference(value)) : ResourceTable.ParseDimension(value));
            }
        }

        /// <summary>
        /// "Button" is a framework widget; "android.support.v7.widget.RecyclerView" a support one;
        /// any other dotted name is a class of the app.
        /// </summary>
        private static Type FindType(string name)
        {
            var candidates = name.Contains('.')
                ? new[] { string.Join(".", name.Split('.').Select(p => char.ToUpperInvariant(p[0]) + p.Substring(1))), name }
                : new[] { "Android.Widget." + name, "Android.Views." + name, "Android.Webkit." + name };
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                foreach (var candidate in candidates)
                {
                    var type = assembly.GetType(candidate, false, true);
                    if (type != null)
                    {
                        return type;
                    }
                }
            }

            throw new InvalidOperationException("Binary XML file: Error inflating class " + name);
        }

        private sealed class AttributeSet : IAttributeSet
        {
            private readonly XElement _element;

            public AttributeSet(XElement element)
            {
                _element = element;
            }

            public string GetAttributeValue(string namespaceUri, string name) => (string)_element.Attribute(XName.Get(name, namespaceUri ?? string.Empty));
        }
    }

    public interface IMenu
    {
        IMenuItem FindItem(int id);

        void RemoveItem(int id);

        void SetGroupVisible(int group, bool visible);

        void RemoveGroup(int groupId);

        IMenuItem Add(int groupId, int itemId, int order, string title);

        void Clear();
    }

    public interface IMenuItem
    {
        int ItemId { get; }

        int GroupId { get; }

        int Order { get; }

        string Title { get; }

        View ActionView { get; }

        bool IsVisible { get; }

        bool IsEnabled { get; }

        bool IsChecked { get; }

        IMenuItem SetChecked(bool @checked);

        IMenuItem SetEnabled(bool enabled);

        IMenuItem SetVisible(bool visible);
    }

    /// <summary>
    /// An options or drawer menu. Items keep the order in which they were added.
    /// </summary>
    public class Menu : Java.Lang.Object, IMenu
    {
        private readonly List<MenuItem> _items = new List<MenuItem>();

        internal Menu(Context context)
        {
            Context = context;
        }

        internal Context Context { get; }

        public IReadOnlyList<IMenuItem> Items => _items.Where(i => i.IsVisible).ToList();

        public IMenuItem FindItem(int id) => _items.FirstOrDefault(i => i.ItemId == id);

        public void RemoveItem(int id) => _items.RemoveAll(i => i.ItemId == id);

        public void SetGroupVisible(int group, bool visible)
        {
            foreach (var item in _items.Where(i => i.GroupId == group))
            {
                item.SetVisible(visible);
            }
        }

        public void RemoveGroup(int groupId) => _items.RemoveAll(i => i.GroupId == groupId);

        public IMenuItem Add(int groupId, int itemId, int order, string title)
        {
            var item = new MenuItem { GroupId = groupId, ItemId = itemId, Order = order, Title = title };
            _items.Add(item);
            return item;
        }

        public void Clear() => _items.Clear();

        internal MenuItem AddFromXml(XElement element, int groupId)
        {
            var item = (MenuItem)Add(groupId, ResourceTable.IdOfReference((string)element.Attribute(ResourceTable.AndroidNs + "id")), 0,
                ResourceTable.Text((string)element.Attribute(ResourceTable.AndroidNs + "title")));
            item.SetVisible((string)element.Attribute(ResourceTable.AndroidNs + "visible") != "false");
            item.SetEnabled((string)element.Attribute(ResourceTable.AndroidNs + "enabled") != "false");
            var actionLayout = (string)element.Attribute(ResourceTable.AppNs + "actionLayout");
            if (actionLayout != null)
            {
                item.ActionView = LayoutInflater.FromContext(Context).Inflate(ResourceTable.IdOfReference(actionLayout), null);
                item.ActionView.Id = item.ItemId;
            }

            return item;
        }
    }

    internal sealed class MenuItem : Java.Lang.Object, IMenuItem
    {
        public int ItemId { get; set; }

        public int GroupId { get; set; }

        public int Order { get; set; }

        public string Title { get; set; }

        public View ActionView { get; set; }

        public bool IsVisible { get; private set; } = true;

        public bool IsEnabled { get; private set; } = true;

        public bool IsChecked { get; private set; }

        public IMenuItem SetChecked(bool @checked)
        {
            IsChecked = @checked;
            return this;
        }

        public IMenuItem SetEnabled(bool enabled)
        {
            IsEnabled = enabled;
            return this;
        }

        public IMenuItem SetVisible(bool visible)
        {
            IsVisible = visible;
            return this;
        }
    }

    public class MenuInflater : Java.Lang.Object
    {
        private readonly Context _context;

        internal MenuInflater(Context context)
        {
            _context = context;
        }

        public void Inflate(int menuRes, IMenu menu)
        {
            Inflate(ResourceTable.GetXml(menuRes).Root, (Menu)menu, 0);
        }

        internal static void Inflate(XElement element, Menu menu, int groupId)
        {
            foreach (var child in element.Elements())
            {
                if (child.Name.LocalName == "group")
                {
                    Inflate(child, menu, ResourceTable.IdOfReference((string)child.Attribute(ResourceTable.AndroidNs + "id")));
                }
                else if (child.Name.LocalName == "item")
                {
                    menu.AddFromXml(child, groupId);
                }
            }
        }
    }
}

namespace Android.Views.Animations
{
    /// <summary>
    /// An animation keeps only the name of its resource: the screen shows that a view is animating.
    /// </summary>
    public class Animation : Java.Lang.Object
    {
        internal Animation(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public static class AnimationUtils
    {
        public static Animation LoadAnimation(Context context, int id) => new Animation(ResourceTable.NameOf(id));
    }
}

namespace Android.Views.InputMethods
{
    public enum ImeAction
    {
        Unspecified = 0,
        None = 1,
        Go = 2,
        Search = 3,
        Send = 4,
        Next = 5,
        Done = 6,
    }

    [Flags]
    public enum HideSoftInputFlags
    {
        None = 0,
        ImplicitOnly = 1,
        NotAlways = 2,
    }

    /// <summary>
    /// The phone types its text through the device's commands, so there is no keyboard to hide.
    /// </summary>
    public class InputMethodManager : Java.Lang.Object
    {
        public bool IsAcceptingText => false;

        public bool HideSoftInputFromWindow(IBinder windowToken, HideSoftInputFlags flags) => false;
    }
}
