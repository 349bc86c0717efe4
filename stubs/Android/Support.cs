// Stand-in for Android, written for this app: the support libraries (v4 fragments, v7 AppCompat and
// RecyclerView, the design library's navigation view). Fragments move through Android's lifecycle
// with their activity; a recycler asks its adapter for every item.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.StandIn;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Android.Support.V4.App
{
    public class Fragment : Java.Lang.Object
    {
        internal const int Initializing = 0;
        internal const int Created = 1;
        internal const int ViewCreated = 2;
        internal const int ActivityCreated = 3;
        internal const int Resumed = 4;

        private bool _hasOptionsMenu;

        internal int State { get; set; }

        internal int ContainerId { get; set; }

        internal string Tag { get; set; }

        internal bool Removed { get; set; }

        internal Android.App.Activity Host { get; set; }

        public FragmentActivity Activity => Host as FragmentActivity;

        public Context Context => Host;

        /// <summary>
        /// Before the fragment is attached Host is null, so this throws NullReferenceException,
        /// whereas Android throws IllegalStateException for a fragment not attached to an activity.
        /// </summary>
        public Android.Content.Res.Resources Resources => Host.Resources;

        /// <summary>
        /// The manager that the fragment is added to; null before it is added and after it is
        /// removed.
        /// </summary>
        public FragmentManager FragmentManager => Host != null && !Removed ? Host.Fragments : null;

        public Android.Views.View View { get; internal set; }

        public Bundle Arguments { get; set; }

        public bool RetainInstance { get; set; }

        public bool HasOptionsMenu
        {
            get => _hasOptionsMenu;
            set
            {
                _hasOptionsMenu = value;
                if (IsAdded)
                {
                    Host.InvalidateOptionsMenu();
                }
            }
        }

        public bool IsAdded => Host != null && !Removed;

        public bool IsDetached { get; internal set; }

        public string GetString(int resId) => Host.GetString(resId);

        public void StartActivity(Intent intent) => Host.StartActivity(intent);

        public void StartActivityForResult(Intent intent, int requestCode) => Os.StartActivity(Host, intent, requestCode, this);

        public virtual void OnAttach(Context context)
        {
        }

        public virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        public virtual Android.Views.View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;

        public virtual void OnActivityCreated(Bundle savedInstanceState)
        {
        }

        public virtual void OnResume()
        {
        }

        public virtual void OnPause()
        {
        }

        public virtual void OnDestroyView()
        {
        }

        public virtual void OnDestroy()
        {
        }

        public virtual void OnDetach()
        {
        }

        public virtual void OnHiddenChanged(bool hidden)
        {
        }

        public virtual void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
        }

        public virtual void OnPrepareOptionsMenu(IMenu menu)
        {
        }

        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;

        public virtual void OnActivityResult(int requestCode, int resultCode, Intent data)
        {
        }

        /// <summary>
        /// Makes the fragment's view; a fragment from a layout element is given that element's
        /// parent as its container.
        /// </summary>
        internal virtual void PerformCreateView(ViewGroup container)
        {
            View = OnCreateView(Host.LayoutInflater, container, null);
            if (View != null && container != null && View != container && View.Parent == null)
            {
                container.AddView(View);
            }
        }

        internal virtual void PerformActivityCreated()
        {
            OnActivityCreated(null);
        }

        internal virtual void PerformDestroyView()
        {
            OnDestroyView();
            View?.Parent?.RemoveView(View);
            View = null;
        }
    }

    public class DialogFragment : Fragment
    {
        private bool _dismissing;

        public Dialog Dialog { get; private set; }

        public virtual Dialog OnCreateDialog(Bundle savedInstanceState) => new Dialog(Activity);

        public void Show(FragmentManager manager, string tag)
        {
            manager.BeginTransaction().Add(this, tag).Commit();
        }

        public void Dismiss()
        {
            if (_dismissing)
            {
                return;
            }

            _dismissing = true;
            Dialog?.Dismiss();
            FragmentManager?.BeginTransaction().Remove(this).Commit();
        }

        internal override void PerformCreateView(ViewGroup container)
        {
            _dismissing = false;
            Dialog = OnCreateDialog(null);
            Dialog.Dismissed += (sender, e) => Dismiss();
            View = OnCreateView(Host.LayoutInflater, null, null);
        }

        // The dialog takes the fragment's view as its content and shows once the fragment has
        // started.
        internal override void PerformActivityCreated()
        {
            if (View != null)
            {
                Dialog.SetContentView(View);
            }

            base.PerformActivityCreated();
            Dialog.Show();
        }

        internal override void PerformDestroyView()
        {
            if (Dialog != null && Dialog.IsShowing)
            {
                _dismissing = true;
                Dialog.Dismiss();
            }

            base.PerformDestroyView();
            Dialog = null;
        }
    }

    public class FragmentActivity : Android.App.Activity
    {
        public FragmentManager SupportFragmentManager => Fragments;
    }

    public class FragmentManager : Java.Lang.Object
    {
        private readonly Android.App.Activity _host;
        private readonly List<Fragment> _fragments = new List<Fragment>();
        private readonly List<List<Action>> _pending = new List<List<Action>>();
        private int _state;

        internal FragmentManager(Android.App.Activity host)
        {
            _host = host;
        }

        public Fragment FindFragmentByTag(string tag) => _fragments.LastOrDefault(f => f.Tag == tag);

        public FragmentTransaction BeginTransaction() => new FragmentTransaction(this);

        /// <summary>
        /// Runs the committed transactions now rather than when the UI thread comes to them.
        /// </summary>
        public bool ExecutePendingTransactions()
        {
            var any = false;
            while (_pending.Count > 0)
            {
                var operations = _pending[0];
                _pending.RemoveAt(0);
                foreach (var operation in operations)
                {
                    operation();
                }

                any = true;
            }

            return any;
        }

        internal void Commit(List<Action> operations)
        {
            _pending.Add(operations);
            UiThread.Post(() => ExecutePendingTransactions());
        }

        internal void Add(Fragment fragment, int containerId, string tag)
        {
            fragment.ContainerId = containerId;
            fragment.Tag = tag ?? fragment.Tag;
            fragment.Removed = false;
            fragment.IsDetached = false;
            if (!_fragments.Contains(fragment))
            {
                _fragments.Add(fragment);
            }

            Move(fragment, _state);
            InvalidateMenu(fragment);
        }

        internal void Replace(int containerId, Fragment fragment, string tag)
        {
            foreach (var old in _fragments.Where(f => f.ContainerId == containerId && f != fragment).ToList())
            {
                Remove(old);
            }

            Add(fragment, containerId, tag);
        }

        internal void Remove(Fragment fragment)
        {
            Move(fragment, Fragment.Initializing);
            fragment.Removed = true;
            _fragments.Remove(fragment);
            InvalidateMenu(fragment);
        }

        internal void Attach(Fragment fragment)
        {
            if (!fragment.IsDetached)
            {
                return;
            }

            fragment.IsDetached = false;
            Move(fragment, _state);
            InvalidateMenu(fragment);
        }

        internal void Detach(Fragment fragment)
        {
            if (fragment.IsDetached)
            {
                return;
            }

            fragment.IsDetached = true;
            Move(fragment, Math.Min(fragment.State, Fragment.Created));
            InvalidateMenu(fragment);
        }

        /// <summary>
        /// A fragment from a layout's fragment element: it is created and makes its view at once.
        /// </summary>
        internal Android.Views.View AddFromLayout(Fragment fragment, int id, ViewGroup parent)
        {
            fragment.ContainerId = parent?.Id ?? 0;
            _fragments.Add(fragment);
            Move(fragment, Fragment.Created);
            fragment.PerformCreateView(parent);
            fragment.State = Fragment.ViewCreated;
            if (fragment.View != null && fragment.View != parent && id != 0)
            {
                fragment.View.Id = id;
            }

            return fragment.View;
        }

        /// <summary>
        /// Brings every fragment to the activity's new state.
        /// </summary>
        internal void MoveToState(int state)
        {
            _state = state;
            foreach (var fragment in _fragments.ToList())
            {
                Move(fragment, fragment.IsDetached ? Math.Min(state, Fragment.Created) : state);
            }
        }

        internal void DispatchCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
            foreach (var fragment in Shown())
            {
                fragment.OnCreateOptionsMenu(menu, inflater);
            }
        }

        internal void DispatchPrepareOptionsMenu(IMenu menu)
        {
            foreach (var fragment in Shown())
            {
                fragment.OnPrepareOptionsMenu(menu);
            }
        }

        internal bool DispatchOptionsItemSelected(IMenuItem item) => Shown().Any(f => f.OnOptionsItemSelected(item));

        private IEnumerable<Fragment> Shown() => _fragments.Where(f => f.HasOptionsMenu && !f.IsDetached && f.State >= Fragment.ActivityCreated).ToList();

        private void InvalidateMenu(Fragment fragment)
        {
            if (fragment.HasOptionsMenu)
            {
                _host.InvalidateOptionsMenu();
            }
        }

        /// <summary>
        /// Android also calls OnViewCreated, OnStart and OnStop between these steps; this stub has
        /// no such callbacks, so a fragment goes from OnActivityCreated straight to OnResume and
        /// from OnPause straight to OnDestroyView.
        /// </summary>
        private void Move(Fragment fragment, int target)
        {
            while (fragment.State < target)
            {
                switch (fragment.State)
                {
                    case Fragment.Initializing:
                        fragment.Host = _host;
                        fragment.OnAttach(_host);
                        // Every lifecycle call gets a null saved state, which Android gives only
                        // on a fragment's first creation; this stub never restores saved state.
                        fragment.OnCreate(null);
                        break;
                    case Fragment.Created:
                        fragment.PerformCreateView(fragment.ContainerId != 0 ? _host.FindViewById(fragment.ContainerId) as ViewGroup : null);
                        break;
                    case Fragment.ViewCreated:
                        fragment.PerformActivityCreated();
                        break;
                    case Fragment.ActivityCreated:
                        fragment.OnResume();
                        break;
                }

                fragment.State++;
            }

            while (fragment.State > target)
            {
                switch (fragment.State)
                {
                    case Fragment.Resumed:
                        fragment.OnPause();
                        break;
                    case Fragment.ActivityCreated:
                        fragment.PerformDestroyView();
                        fragment.State = Fragment.Created;
                        continue;
                    case Fragment.Created:
                        fragment.OnDestroy();
                        fragment.OnDetach();
                        break;
                }

                fragment.State--;
            }
        }
    }

    public class FragmentTransaction : Java.Lang.Object
    {
        private readonly FragmentManager _manager;
        private readonly List<Action> _operations = new List<Action>();

        internal FragmentTransaction(FragmentManager manager)
        {
            _manager = manager;
        }

        public FragmentTransaction Add(Fragment fragment, string tag) => Op(() => _manager.Add(fragment, 0, tag));

        public FragmentTransaction Replace(int containerViewId, Fragment fragment, string tag) => Op(() => _manager.Replace(containerViewId, fragment, tag));

        public FragmentTransaction Remove(Fragment fragment) => Op(() => _manager.Remove(fragment));

        public FragmentTransaction Attach(Fragment fragment) => Op(() => _manager.Attach(fragment));

        public FragmentTransaction Detach(Fragment fragment) => Op(() => _manager.Detach(fragment));

        /// <summary>
        /// Returns 0 here, where Android returns the back-stack entry id, or a negative number when
        /// the transaction was not added to the back stack; a second Commit of the same transaction
        /// queues its operations again, where Android throws IllegalStateException.
        /// </summary>
        public int Commit()
        {
            _manager.Commit(_operations);
            return 0;
        }

        private FragmentTransaction Op(Action operation)
        {
            _operations.Add(operation);
            return this;
        }
    }
}

namespace Android.Support.V4.Content
{
    public static class ContextCompat
    {
        /// <summary>
        /// The context is ignored and the color comes from the app's single value table, whereas
        /// Android resolves it through the context's resources and their configuration.
        /// </summary>
        public static int GetColor(Context context, int id) => ResourceTable.GetColor(id);
    }
}

namespace Android.Support.V4.View
{
    internal static class NamespaceMarker
    {
    }
}

namespace Android.Support.V4.Widget
{
    /// <summary>
    /// A layout with a drawer that slides over its content. The device shows the drawer's entries
    /// and selects them directly, so the drawer needs no open state of its own.
    /// </summary>
    public class DrawerLayout : ViewGroup
    {
        public DrawerLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public void CloseDrawers()
        {
        }
    }
}

namespace Android.Support.V7.App
{
    public class AppCompatActivity : Android.Support.V4.App.FragmentActivity
    {
    }

    public class AlertDialog : Dialog
    {
        protected internal AlertDialog(Context context) : base(context)
        {
        }

        public class Builder : Java.Lang.Object
        {
            private readonly Context _context;
            private readonly AlertParams _params;

            public Builder(Context context)
            {
                _context = context;
                _params = new AlertParams(context);
            }

            public Builder SetTitle(string title) => Step(d => d.TitleText = title);

            public Builder SetTitle(int titleId) => SetTitle(_params.Text(titleId));

            public Builder SetMessage(string message) => Step(d => d.MessageText = message);

            public Builder SetMessage(int messageId) => SetMessage(_params.Text(messageId));

            public Builder SetView(Android.Views.View view) => Step(d => d.ContentView = view);

            public Builder SetItems(string[] items, EventHandler<DialogClickEventArgs> handler) => Step(d =>
            {
                d.Items = items;
                d.ItemsHandler = handler;
            });

            public Builder SetPositiveButton(int textId, EventHandler<DialogClickEventArgs> handler) => Step(d => d.AddButton(AlertParams.Positive, _params.Text(textId), handler));

            public Builder SetNegativeButton(int textId, EventHandler<DialogClickEventArgs> handler) => Step(d => d.AddButton(AlertParams.Negative, _params.Text(textId), handler));

            public Builder SetNeutralButton(int textId, EventHandler<DialogClickEventArgs> handler) => Step(d => d.AddButton(AlertParams.Neutral, _params.Text(textId), handler));

            public AlertDialog Create() => _params.Build(new AlertDialog(_context));

            private Builder Step(Action<Dialog> step)
            {
                _params.Add(step);
                return this;
            }
        }
    }

    /// <summary>
    /// The toolbar's drawer button; the device opens the drawer's entries directly, so the toggle
    /// has no state to keep.
    /// </summary>
    public class ActionBarDrawerToggle : Java.Lang.Object
    {
        public ActionBarDrawerToggle(Android.App.Activity activity, Android.Support.V4.Widget.DrawerLayout drawerLayout, int openDrawerContentDescRes, int closeDrawerContentDescRes)
        {
        }

        /// <summary>
        /// Always false here; Android returns true and toggles the drawer when the item is the home
        /// button and the drawer indicator is enabled.
        /// </summary>
        public bool OnOptionsItemSelected(IMenuItem item) => false;

        public void SyncState()
        {
        }
    }
}

namespace Android.Support.V7.Widget
{
    public class RecyclerView : ViewGroup
    {
        private readonly List<ViewHolder> _holders = new List<ViewHolder>();
        private Adapter _adapter;
        private LayoutManager _layoutManager;
        private bool _dirty;

        public RecyclerView(Context context) : base(context)
        {
        }

        public RecyclerView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public RecyclerView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
        }

        protected RecyclerView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public bool HasFixedSize { get; set; }

        public void SetAdapter(Adapter adapter)
        {
            if (_adapter != null)
            {
                _adapter.Recycler = null;
            }

            _adapter = adapter;
            _holders.Clear();
            RemoveAllViews();
            if (adapter != null)
            {
                adapter.Recycler = this;
            }

            Invalidate();
        }

        public Adapter GetAdapter() => _adapter;

        public void SetLayoutManager(LayoutManager layout) => _layoutManager = layout;

        public LayoutManager GetLayoutManager() => _layoutManager;

        internal void Invalidate()
        {
            _dirty = true;
            Os.RequestLayout();
        }

        /// <summary>
        /// The layout pass asks the adapter for every item: a holder of the item's view type is
        /// kept for each position, made when the type changes, and bound again.
        /// </summary>
        internal override void Layout(int width)
        {
            if (_dirty && _adapter != null)
            {
                _dirty = false;
                var count = _adapter.ItemCount;
                for (var position = 0; position < count; position++)
                {
                    var type = _adapter.GetItemViewType(position);
                    if (position >= _holders.Count || _holders[position].ItemViewType != type)
                    {
                        var holder = _adapter.OnCreateViewHolder(this, type);
                        holder.ItemViewType = type;
                        if (position < _holders.Count)
                        {
                            _holders[position].AdapterPosition = -1;
                            _holders[position] = holder;
                        }
                        else
                        {
                            _holders.Add(holder);
                        }
                    }

                    _holders[position].AdapterPosition = position;
                    _adapter.OnBindViewHolder(_holders[position], position);
                }

                foreach (var removed in _holders.Skip(count))
                {
                    removed.AdapterPosition = -1;
                }

                _holders.RemoveRange(count, _holders.Count - count);
                RemoveAllViews();
                foreach (var holder in _holders)
                {
                    AddView(holder.ItemView);
                }
            }

            base.Layout(width);
        }

        public abstract class Adapter : Java.Lang.Object
        {
            internal RecyclerView Recycler { get; set; }

            public abstract int ItemCount { get; }

            public virtual int GetItemViewType(int position) => 0;

            public abstract ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType);

            public abstract void OnBindViewHolder(ViewHolder holder, int position);

            public void NotifyDataSetChanged() => Recycler?.Invalidate();

            /// <summary>
            /// Any notice, even of one item or one inserted range, rebinds every position on the
            /// next layout pass, whereas Android rebinds or inserts only the positions named.
            /// </summary>
            public void NotifyItemChanged(int position) => Recycler?.Invalidate();

            public void NotifyItemRangeInserted(int positionStart, int itemCount) => Recycler?.Invalidate();
        }

        public abstract class ViewHolder : Java.Lang.Object
        {
            protected ViewHolder(Android.Views.View itemView)
            {
                ItemView = itemView;
            }

            public Android.Views.View ItemView { get; }

            public int AdapterPosition { get; internal set; } = -1;

            public int ItemViewType { get; internal set; }
        }

        public abstract class LayoutManager : Java.Lang.Object
        {
        }
    }

    public class LinearLayoutManager : RecyclerView.LayoutManager
    {
        public const int Vertical = 1;

        public LinearLayoutManager(Context context)
        {
        }
    }

    /// <summary>
    /// A grid: the screen lists its items in order, so only the span count is kept.
    /// </summary>
    public class GridLayoutManager : LinearLayoutManager
    {
        public GridLayoutManager(Context context, int spanCount) : base(context)
        {
            SpanCount = spanCount;
        }

        /// <summary>
        /// Orientation and reverseLayout are ignored, whereas Android lays the grid out in that
        /// direction and order.
        /// </summary>
        public GridLayoutManager(Context context, int spanCount, int orientation, bool reverseLayout) : this(context, spanCount)
        {
        }

        public int SpanCount { get; set; }

        public bool AutoMeasureEnabled { get; set; }

        /// <summary>
        /// The lookup is dropped and never asked, whereas Android asks it for each position's span
        /// size.
        /// </summary>
        public void SetSpanSizeLookup(SpanSizeLookup spanSizeLookup)
        {
        }

        public abstract class SpanSizeLookup : Java.Lang.Object
        {
            public abstract int GetSpanSize(int position);
        }
    }
}

namespace Android.Support.V7.Widget.Helper
{
    internal static class NamespaceMarker
    {
    }
}

namespace Android.Support.Design.Widget
{
    /// <summary>
    /// The drawer's list of entries, from the menu that its layout element names.
    /// </summary>
    public class NavigationView : FrameLayout
    {
        public NavigationView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            Menu = new Android.Views.Menu(context);
        }

        public event EventHandler<NavigationItemSelectedEventArgs> NavigationItemSelected;

        public IMenu Menu { get; }

        /// <summary>
        /// A tap on one of the drawer's entries.
        /// </summary>
        public void Select(IMenuItem item) => NavigationItemSelected?.Invoke(this, new NavigationItemSelectedEventArgs(false, item));

        internal override void Apply(XElement element)
        {
            base.Apply(element);
            var menu = (string)element.Attribute(ResourceTable.AppNs + "menu");
            if (menu != null)
            {
                MenuInflater.Inflate(ResourceTable.GetXml(ResourceTable.IdOfReference(menu)).Root, (Android.Views.Menu)Menu, 0);
            }
        }

        public class NavigationItemSelectedEventArgs : EventArgs
        {
            public NavigationItemSelectedEventArgs(bool handled, IMenuItem menuItem)
            {
                Handled = handled;
                MenuItem = menuItem;
            }

            public bool Handled { get; set; }

            public IMenuItem MenuItem { get; }
        }
    }
}
