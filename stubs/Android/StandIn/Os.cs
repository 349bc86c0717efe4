// Stand-in for Android, written for this app: the phone's system side. It starts the application and
// its launcher activity, keeps the activity stack (NoHistory, results), the windows shown above an
// activity (dialogs, popups), the toasts, the URLs handed to other apps, the network switch and the
// camera's pending scan. Shutdown ends the running app so that Boot can start it again in the same
// process, as the device does when a test restarts the app.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Views;

namespace Android.StandIn
{
    public static class Os
    {
        private static bool _layoutPending;
        private static bool _booted;
        private static Type _launcher;

        // Counts the apps started in this process: work that the app posted before a shutdown
        // (an activity to start, one to finish) is dropped when it comes to run after it.
        private static int _generation;

        public static Application Application { get; private set; }

        public static string DataDir { get; private set; }

        /// <summary>
        /// The device's network switch, as the connectivity service reports it.
        /// </summary>
        public static bool NetworkOn { get; set; } = true;

        /// <summary>
        /// The activity stack; the last one is on screen.
        /// </summary>
        public static List<Activity> Activities { get; } = new List<Activity>();

        public static Activity Current => Activities.LastOrDefault();

        /// <summary>
        /// Dialogs and popups, each a Dialog or a ListPopupWindow; the last one is on top.
        /// </summary>
        public static List<object> Windows { get; } = new List<object>();

        public static List<string> Toasts { get; } = new List<string>();

        public static List<string> OpenedUrls { get; } = new List<string>();

        /// <summary>
        /// The camera while a scan waits for the device's user to show it a code.
        /// </summary>
        public static TaskCompletionSource<string> PendingScan { get; internal set; }

        /// <summary>
        /// True while the camera waits for a code: the method that awaits it waits for the device's
        /// user, not for work, so the UI thread counts as idle meanwhile.
        /// </summary>
        internal static bool CameraWaiting
        {
            get
            {
                var scan = PendingScan;
                return scan != null && !scan.Task.IsCompleted;
            }
        }

        /// <summary>
        /// Starts the app as Android would: the [Application] class first, then the activity
        /// marked MainLauncher.
        /// </summary>
        public static void Boot(Assembly app, string dataDir)
        {
            DataDir = dataDir;
            Directory.CreateDirectory(dataDir);
            _booted = true;
            ResourceTable.Load(app);
            UiThread.Start();
            UiThread.Run(() =>
            {
                var types = app.GetTypes();
                var applicationType = types.FirstOrDefault(t => t.GetCustomAttribute<ApplicationAttribute>() != null) ?? typeof(Application);
                Application = (Application)Create(applicationType);
                Application.Context = Application;
                Application.OnCreate();

                _launcher = types.First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
                Launch();
            });
        }

        /// <summary>
        /// Ends the running app, as when its process is killed: its activities, dialogs and popups
        /// are dropped without a lifecycle call (a killed process runs none, so what it backed up
        /// for recovery stays), a waiting camera closes without a code, and toasts and opened URLs
        /// are forgotten. The UI thread keeps running with a new synchronization context, so that
        /// work the old app left in flight does not keep it busy, and Boot may start the app again.
        /// Nothing happens when no app has been started.
        /// </summary>
        public static void Shutdown()
        {
            if (!_booted)
            {
                return;
            }

            _booted = false;
            UiThread.Run(() =>
            {
                _generation++;
                Activities.Clear();

                // The camera closes as if the user had cancelled it, so that the method awaiting
                // it ends rather than staying in flight for ever.
                var scan = PendingScan;
                PendingScan = null;
                scan?.TrySetResult(null);
                ClearWindows();
            });

            // What the app had under way (the closed camera's caller, say) may run on for a
            // moment; what it shows meanwhile goes with the rest.
            if (!UiThread.IsCurrent)
            {
                UiThread.WaitIdle(TimeSpan.FromSeconds(5));
            }

            UiThread.Run(ClearWindows);
            UiThread.RenewContext();
        }

        /// <summary>
        /// The app's icon on the launcher: it starts the MainLauncher activity when none of the
        /// app's activities is open (after back has closed the last one, say). The application
        /// object lives on, as the app's process does on a phone.
        /// </summary>
        public static void Launch()
        {
            if (Current == null)
            {
                StartActivity(Application, new Intent(Application, _launcher), -1, null);
            }
        }

        internal static void StartActivity(Context from, Intent intent, int requestCode, Android.Support.V4.App.Fragment resultFragment)
        {
            if (intent.Component == null)
            {
                // No activity of the app handles the intent: it goes to another app.
                lock (OpenedUrls)
                {
                    OpenedUrls.Add(intent.Data?.ToString() ?? intent.Action);
                }

                return;
            }

            var generation = _generation;
            UiThread.Post(() =>
            {
                if (generation != _generation)
                {
                    return;
                }

                var caller = Current;
                caller?.PerformPause();

                var activity = (Activity)Create(intent.Component);
                activity.Intent = intent;
                activity.Caller = from as Activity;
                activity.RequestCode = requestCode;
                activity.ResultFragment = resultFragment;
                Activities.Add(activity);
                activity.PerformCreate();
                if (activity.IsFinishing)
                {
                    return;
                }

                activity.PerformResume();

                // A NoHistory activity leaves the stack once the user has moved on from it.
                if (caller != null && caller.Attribute?.NoHistory == true && Activities.Contains(caller))
                {
                    Remove(caller);
                }

                RequestLayout();
            });
        }

        internal static void Finish(Activity activity)
        {
            if (activity.IsFinishing)
            {
                return;
            }

            activity.IsFinishing = true;
            var generation = _generation;
            UiThread.Post(() =>
            {
                if (generation != _generation)
                {
                    return;
                }

                var wasCurrent = activity == Current;
                Remove(activity);

                var caller = activity.Caller;
                if (activity.RequestCode >= 0 && caller != null && Activities.Contains(caller))
                {
                    caller.DispatchActivityResult(activity.ResultFragment, activity.RequestCode, activity.ResultCode, activity.ResultData);
                }

                if (wasCurrent && Current != null)
                {
                    Current.PerformResume();
                }

                RequestLayout();
            });
        }

        /// <summary>
        /// The back key: closes the top dialog or popup, else the activity handles it.
        /// </summary>
        public static void Back()
        {
            var window = Windows.LastOrDefault();
            if (window is Dialog dialog)
            {
                if (dialog.Cancelable)
                {
                    dialog.Cancel();
                }
            }
            else if (window is Android.Widget.ListPopupWindow popup)
            {
                popup.Dismiss();
            }
            else
            {
                Current?.OnBackPressed();
            }
        }

        internal static void ShowWindow(object window)
        {
            // A window of an activity that is gone (the app was shut down meanwhile) has nowhere
            // to show.
            var owner = (window as Dialog)?.Context ?? (window as Android.Widget.ListPopupWindow)?.Context;
            if (owner is Activity activity && !Activities.Contains(activity))
            {
                return;
            }

            lock (Windows)
            {
                Windows.Add(window);
            }

            RequestLayout();
        }

        internal static void RemoveWindow(object window)
        {
            lock (Windows)
            {
                Windows.Remove(window);
            }
        }

        internal static void ShowToast(string text)
        {
            lock (Toasts)
            {
                Toasts.Add(text);
            }
        }

        /// <summary>
        /// Asks for a layout pass on the UI thread: views are measured and recyclers ask their
        /// adapters for their items. Several requests before the pass make one pass.
        /// </summary>
        public static void RequestLayout()
        {
            if (_layoutPending)
            {
                return;
            }

            _layoutPending = true;
            UiThread.Post(() =>
            {
                _layoutPending = false;
                var width = Android.Content.Res.Resources.System.DisplayMetrics.WidthPixels;
                foreach (var root in Roots())
                {
                    root.Layout(width);
                }
            });
        }

        /// <summary>
        /// The view trees on screen: the top activity's window, then each dialog's and popup's.
        /// </summary>
        public static IEnumerable<View> Roots()
        {
            var roots = new List<View>();
            if (Current != null)
            {
                roots.Add(Current.Decor);
            }

            lock (Windows)
            {
                foreach (var window in Windows)
                {
                    if (window is Dialog dialog && dialog.ContentView != null)
                    {
                        roots.Add(dialog.ContentView);
                    }
                    else if (window is Android.Widget.ListPopupWindow popup)
                    {
                        roots.AddRange(popup.Rows);
                    }
                }
            }

            return roots;
        }

        private static void Remove(Activity activity)
        {
            activity.IsFinishing = true;
            activity.PerformPause();
            lock (Windows)
            {
                foreach (var dialog in Windows.OfType<Dialog>().Where(d => d.Context == activity).ToList())
                {
                    dialog.Dismiss();
                }

                Windows.RemoveAll(w => w is Android.Widget.ListPopupWindow p && p.Context == activity);
            }

            activity.PerformDestroy();
            Activities.Remove(activity);
        }

        private static void ClearWindows()
        {
            lock (Windows)
            {
                Windows.Clear();
            }

            lock (Toasts)
            {
                Toasts.Clear();
            }

            lock (OpenedUrls)
            {
                OpenedUrls.Clear();
            }
        }

        private static object Create(Type type)
        {
            var handle = type.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(IntPtr), typeof(Android.Runtime.JniHandleOwnership) }, null);
            return handle != null && type.GetConstructor(Type.EmptyTypes) == null
                ? handle.Invoke(new object[] { IntPtr.Zero, Android.Runtime.JniHandleOwnership.DoNotTransfer })
                : Activator.CreateInstance(type, true);
        }
    }
}
