// Stand-in for Android, written for this app: the application, activities in Android's lifecycle
// order, and dialogs. The phone's activity stack and windows are kept by Android.StandIn.Os.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.StandIn;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    public enum Result
    {
        Canceled = 0,
        Ok = -1,
        FirstUser = 1,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
        public string Label { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }

        public bool MainLauncher { get; set; }

        public bool NoHistory { get; set; }

        public string Theme { get; set; }

        public Type ParentActivity { get; set; }
    }

    public class Application : Context
    {
        public Application()
        {
        }

        /// <summary>
        /// This stub ignores the JNI reference and ownership, whereas Xamarin.Android binds the
        /// object to the given Java instance.
        /// </summary>
        public Application(IntPtr javaReference, JniHandleOwnership transfer)
        {
        }

        public static Context Context { get; internal set; }

        public virtual void OnCreate()
        {
        }
    }

    public class Activity : Context
    {
        private Android.Support.V4.App.FragmentManager _fragments;
        private IMenu _menu;
        private bool _menuInvalid = true;

        public Activity()
        {
            Decor = new LinearLayout(this);
            ActionBar = new LinearLayout(this);
            Content = new FrameLayout(this);
            Decor.AddView(ActionBar);
            Decor.AddView(Content);
        }

        /// <summary>
        /// The window's views: the action bar with a view for each menu item, then the content.
        /// </summary>
        internal LinearLayout Decor { get; }

        internal LinearLayout ActionBar { get; }

        internal FrameLayout Content { get; }

        internal ActivityAttribute Attribute => GetType().GetCustomAttributes(typeof(ActivityAttribute), true).Cast<ActivityAttribute>().FirstOrDefault();

        /// <summary>
        /// Where a result goes when this activity finishes: the caller and its request code.
        /// </summary>
        internal Activity Caller { get; set; }

        internal Android.Support.V4.App.Fragment ResultFragment { get; set; }

        internal int RequestCode { get; set; } = -1;

        internal Result ResultCode { get; private set; } = Result.Canceled;

        internal Intent ResultData { get; private set; }

        internal bool IsResumed { get; private set; }

        internal Android.Support.V4.App.FragmentManager Fragments => _fragments ?? (_fragments = new Android.Support.V4.App.FragmentManager(this));

        public IMenu OptionsMenu => _menu;

        public Application Application => Os.Application;

        public Intent Intent { get; set; }

        public string Title { get; set; }

        /// <summary>
        /// This stub always gives false, whereas Android gives true while an activity is being
        /// destroyed to be recreated for a configuration change.
        /// </summary>
        public bool IsChangingConfigurations => false;

        public bool IsFinishing { get; internal set; }

        public Android.Content.Res.Resources.Theme Theme { get; } = new Android.Content.Res.Resources.Theme();

        public LayoutInflater LayoutInflater => new LayoutInflater(this);

        public MenuInflater MenuInflater => new MenuInflater(this);

        /// <summary>
        /// The view that last took text input on this screen.
        /// </summary>
        public View CurrentFocus { get; internal set; }

        public FragmentManager FragmentManager { get; } = new FragmentManager();

        public void SetTitle(int titleId)
        {
            Title = GetString(titleId);
        }

        public void SetContentView(int layoutResID)
        {
            Content.RemoveAllViews();
            LayoutInflater.Inflate(layoutResID, Content, true);
        }

        public void SetContentView(View view)
        {
            Content.RemoveAllViews();
            Content.AddView(view);
        }

        public View FindViewById(int id) => Decor.FindViewById(id);

        public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);

        public void InvalidateOptionsMenu()
        {
            _menuInvalid = true;
            UiThread.Post(() =>
            {
                if (IsResumed && _menuInvalid)
                {
                    BuildOptionsMenu();
                }
            });
        }

        public void RunOnUiThread(Action action)
        {
            if (UiThread.IsCurrent)
            {
                action();
            }
            else
            {
                UiThread.Post(action);
            }
        }

        public void SetResult(Result resultCode)
        {
            SetResult(resultCode, null);
        }

        public void SetResult(Result resultCode, Intent data)
        {
            ResultCode = resultCode;
            ResultData = data;
        }

        public virtual void Finish()
        {
            Os.Finish(this);
        }

        public void StartActivityForResult(Intent intent, int requestCode)
        {
            Os.StartActivity(this, intent, requestCode, null);
        }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnPostCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        protected virtual void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
        }

        public virtual bool OnCreateOptionsMenu(IMenu menu) => true;

        public virtual bool OnPrepareOptionsMenu(IMenu menu) => true;

        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;

        public virtual void OnBackPressed()
        {
            Finish();
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
        }

        // The phone drives each activity through Android's order: create, the fragments up to
        // OnActivityCreated, post-create, resume, the fragments' resume, then the options menu.
        internal void PerformCreate()
        {
            // This stub always passes a null bundle to OnCreate and OnPostCreate, so restored
            // state is never seen. Android passes the saved bundle when it recreates an activity.
            OnCreate(null);
            Fragments.ExecutePendingTransactions();
            Fragments.MoveToState(Android.Support.V4.App.Fragment.ActivityCreated);
            OnStart();
            OnPostCreate(null);
        }

        internal void PerformResume()
        {
            OnResume();
            IsResumed = true;
            Fragments.MoveToState(Android.Support.V4.App.Fragment.Resumed);
            BuildOptionsMenu();
        }

        internal void PerformPause()
        {
            if (!IsResumed)
            {
                return;
            }

            Fragments.MoveToState(Android.Support.V4.App.Fragment.ActivityCreated);
            IsResumed = false;
            OnPause();
        }

        internal void PerformDestroy()
        {
            Fragments.MoveToState(Android.Support.V4.App.Fragment.Initializing);
            OnDestroy();
        }

        internal void DispatchActivityResult(Android.Support.V4.App.Fragment fragment, int requestCode, Result resultCode, Intent data)
        {
            if (fragment != null)
            {
                fragment.OnActivityResult(requestCode, (int)resultCode, data);
            }
            else
            {
                OnActivityResult(requestCode, resultCode, data);
            }
        }

        /// <summary>
        /// A tap on an options menu item: its action view takes the click when it has one;
        /// otherwise the activity, then its fragments, are offered the item.
        /// </summary>
        internal void SelectMenuItem(IMenuItem item)
        {
            if (item.ActionView != null)
            {
                item.ActionView.PerformClick();
            }
            else if (!OnOptionsItemSelected(item))
            {
                Fragments.DispatchOptionsItemSelected(item);
            }
        }

        private void BuildOptionsMenu()
        {
            _menuInvalid = false;
            var menu = new Menu(this);
            if (!OnCreateOptionsMenu(menu))
            {
                menu.Clear();
            }

            Fragments.DispatchCreateOptionsMenu(menu, MenuInflater);
            OnPrepareOptionsMenu(menu);
            Fragments.DispatchPrepareOptionsMenu(menu);
            _menu = menu;

            // Each shown item has a view in the action bar with the item's id, as on a phone.
            ActionBar.RemoveAllViews();
            foreach (var menuItem in menu.Items)
            {
                ActionBar.AddView(menuItem.ActionView ?? new View(this) { Id = menuItem.ItemId });
            }
        }
    }

    /// <summary>
    /// The framework's own fragment manager. The app adds its fragments through the support
    /// library's manager, so nothing is ever found here.
    /// </summary>
    public class FragmentManager : Java.Lang.Object
    {
        public Fragment FindFragmentByTag(string tag) => null;

        public FragmentTransaction BeginTransaction() => new FragmentTransaction();
    }

    public class FragmentTransaction : Java.Lang.Object
    {
        /// <summary>
        /// Here Detach does nothing and Commit returns 0. Android schedules the detach, and Commit
        /// returns a negative number when no back stack entry was added.
        /// </summary>
        public FragmentTransaction Detach(Fragment fragment) => this;

        public int Commit() => 0;
    }

    public class Fragment : Java.Lang.Object
    {
        public bool IsDetached { get; internal set; }
    }

    public class Dialog : Java.Lang.Object
    {
        public Dialog(Context context)
        {
            Context = context;
        }

        public Context Context { get; }

        public bool IsShowing { get; private set; }

        internal string TitleText { get; set; }

        internal string MessageText { get; set; }

        internal View ContentView { get; set; }

        internal bool Cancelable { get; set; } = true;

        /// <summary>
        /// The buttons in the order that a phone shows them: neutral, negative, positive.
        /// </summary>
        internal List<Tuple<int, string, EventHandler<DialogClickEventArgs>>> Buttons { get; } = new List<Tuple<int, string, EventHandler<DialogClickEventArgs>>>();

        internal string[] Items { get; set; }

        internal EventHandler<DialogClickEventArgs> ItemsHandler { get; set; }

        internal Message DismissMessage { get; private set; }

        internal event EventHandler Dismissed;

        public void SetContentView(View view)
        {
            ContentView = view;
        }

        public void SetDismissMessage(Message msg)
        {
            DismissMessage = msg;
        }

        public void Show()
        {
            if (IsShowing)
            {
                return;
            }

            IsShowing = true;
            Os.ShowWindow(this);
        }

        public void Dismiss()
        {
            if (!IsShowing)
            {
                return;
            }

            IsShowing = false;
            Os.RemoveWindow(this);
            Dismissed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// This stub's Cancel only dismisses, whereas Android's Cancel also notifies the dialog's
        /// cancel listener before it dismisses.
        /// </summary>
        public void Cancel()
        {
            Dismiss();
        }

        /// <summary>
        /// A tap on a button or a list item: its handler runs, then the dialog closes.
        /// </summary>
        internal void Click(int which)
        {
            var button = Buttons.FirstOrDefault(b => b.Item1 == which);
            var handler = button != null ? button.Item3 : ItemsHandler;
            handler?.Invoke(this, new DialogClickEventArgs(which));
            Dismiss();
        }

        internal void AddButton(int which, string text, EventHandler<DialogClickEventArgs> handler)
        {
            Buttons.RemoveAll(b => b.Item1 == which);
            Buttons.Add(Tuple.Create(which, text, handler));
            Buttons.Sort((a, b) => a.Item1.CompareTo(b.Item1));
        }
    }

    /// <summary>
    /// What an alert dialog builder collects, shared by the framework's and the support library's
    /// builders.
    /// </summary>
    internal sealed class AlertParams
    {
        public const int Positive = -1;
        public const int Negative = -2;
        public const int Neutral = -3;

        private readonly Context _context;
        private readonly List<Action<Dialog>> _steps = new List<Action<Dialog>>();

        public AlertParams(Context context)
        {
            _context = context;
        }

        public void Add(Action<Dialog> step) => _steps.Add(step);

        public string Text(int resId) => _context.GetString(resId);

        public T Build<T>(T dialog) where T : Dialog
        {
            foreach (var step in _steps)
            {
                step(dialog);
            }

            return dialog;
        }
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

            public Builder SetMessage(string message) => Step(d => d.MessageText = message);

            public Builder SetCancelable(bool cancelable) => Step(d => d.Cancelable = cancelable);

            public Builder SetView(View view) => Step(d => d.ContentView = view);

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) => Step(d => d.AddButton(AlertParams.Positive, text, handler));

            public Builder SetPositiveButton(int textId, EventHandler<DialogClickEventArgs> handler) => SetPositiveButton(_params.Text(textId), handler);

            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) => Step(d => d.AddButton(AlertParams.Negative, text, handler));

            public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) => Step(d => d.AddButton(AlertParams.Neutral, text, handler));

            public AlertDialog Create() => _params.Build(new AlertDialog(_context));

            private Builder Step(Action<Dialog> step)
            {
                _params.Add(step);
                return this;
            }
        }
    }

    /// <summary>
    /// A date picker: the device sets its date, and OK hands it to the listener.
    /// </summary>
    public class DatePickerDialog : AlertDialog
    {
        public DatePickerDialog(Context context, EventHandler<DateSetEventArgs> callBack, int year, int monthOfYear, int dayOfMonth) : base(context)
        {
            Date = new DateTime(year, monthOfYear + 1, dayOfMonth);
            AddButton(AlertParams.Negative, context.GetString(Android.Resource.String.Cancel), null);
            AddButton(AlertParams.Positive, context.GetString(Android.Resource.String.Ok), (s, e) => callBack?.Invoke(this, new DateSetEventArgs(Date)));
        }

        internal DateTime Date { get; set; }

        public class DateSetEventArgs : EventArgs
        {
            public DateSetEventArgs(DateTime date)
            {
                Date = date;
            }

            public DateTime Date { get; }
        }
    }
}
