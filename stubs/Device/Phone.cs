// Stand-in for the phone, written for this app: the device that the app runs on. It starts the app on
// the Android stand-in as Android would, runs the user's commands on the UI thread (taps, typing, the
// keyboard's Done, menus, the drawer, dialogs and popups, pickers, the camera, the network switch,
// back) and reads the screen as text once the UI thread has fallen idle. It writes nothing to the
// console, so tests drive it in-process; Program.cs wraps it for standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.StandIn;
using Android.Support.Design.Widget;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;

namespace Obbevan.eApp.Device
{
    /// <summary>
    /// The phone with the app on it. <see cref="Start(string)"/> boots the app; <see cref="Do"/>
    /// runs one command and answers the screen; <see cref="Screen"/> reads the screen alone.
    /// The Android stand-in is one phone per process, so starting again shuts the running app down
    /// first.
    /// </summary>
    public sealed class Phone
    {
        /// <summary>
        /// The name of the app assembly that the phone loads.
        /// </summary>
        public const string AppAssemblyName = "Obbevan.eApp.Mobile.UI";

        /// <summary>
        /// How long the phone waits for the UI thread to fall idle after a command: 30 s unless
        /// set. An app that keeps an async void method in flight (a running timer, a reply that
        /// never comes) is still busy then, and the screen says so.
        /// </summary>
        public static TimeSpan IdleTimeout { get; set; } = TimeSpan.FromSeconds(30);

        private static readonly object StartLock = new object();

        private readonly List<string> _notes = new List<string>();
        private int _crashesShown;

        private Phone(string dataDir, int crashesShown)
        {
            DataDir = dataDir;
            _crashesShown = crashesShown;
        }

        /// <summary>
        /// The phone's data folder: the app's shared preferences and files live under it.
        /// </summary>
        public string DataDir { get; }

        /// <summary>
        /// Starts the app (the assembly named <see cref="AppAssemblyName"/>) with its data under
        /// dataDir and waits for the UI thread to fall idle. A running app is shut down first.
        /// </summary>
        public static Phone Start(string dataDir) => Start(Assembly.Load(AppAssemblyName), dataDir);

        /// <summary>
        /// Starts the given app assembly: its [Application] class, then its MainLauncher activity.
        /// </summary>
        public static Phone Start(Assembly app, string dataDir)
        {
            lock (StartLock)
            {
                // What the running app throws while it shuts down shows on the new phone's first
                // screen.
                int crashes;
                lock (UiThread.Crashes)
                {
                    crashes = UiThread.Crashes.Count;
                }

                Os.Shutdown();

                var phone = new Phone(Path.GetFullPath(dataDir), crashes);
                Os.Boot(app, phone.DataDir);
                phone.WaitIdle();
                return phone;
            }
        }

        /// <summary>
        /// Runs one command on the UI thread, waits for the UI thread to fall idle and returns the
        /// screen. A command that cannot be carried out (an unknown command, id or text, a disabled
        /// view) answers with a line starting with "!" at the top of the screen.
        /// </summary>
        public string Do(string command)
        {
            var line = (command ?? string.Empty).TrimEnd('\r', '\n').TrimStart();
            var space = line.IndexOf(' ');
            var verb = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
            var argument = space < 0 ? string.Empty : line.Substring(space + 1);
            if (verb == "quit")
            {
                Os.Shutdown();
                return "the app is shut down\n";
            }

            string note;
            try
            {
                note = UiThread.Run(() => Run(verb, argument));
            }
            catch (Exception e)
            {
                note = "the device failed on \"" + line + "\": " + (e.InnerException ?? e).Message;
            }

            if (note != null)
            {
                _notes.Add(note);
            }

            WaitIdle();
            return Screen();
        }

        /// <summary>
        /// The screen as text, read on the UI thread; toasts, opened URLs and crashes appear on the
        /// first screen after they happen and not again.
        /// </summary>
        public string Screen()
        {
            var notes = _notes.ToList();
            _notes.Clear();
            try
            {
                return UiThread.Run(() => ScreenText.Render(notes, NewCrashes()));
            }
            catch (Exception e)
            {
                notes.Add("the screen could not be read: " + (e.InnerException ?? e));
                return string.Concat(notes.Select(n => "! " + n + "\n"));
            }
        }

        /// <summary>
        /// A view that the user can see, as far as the view itself goes: Visible, and not
        /// collapsed to a height of 0 (the app hides its dashboard that way). A view is on screen
        /// when it and every parent are shown.
        /// </summary>
        internal static bool IsShownItself(View view) => view.Visibility == ViewStates.Visible && (view.LayoutParameters == null || view.LayoutParameters.Height != 0);

        /// <summary>
        /// The visible views under a root, the root first, in the order of the screen.
        /// </summary>
        internal static IEnumerable<View> VisibleViews(View root)
        {
            if (!IsShownItself(root))
            {
                yield break;
            }

            yield return root;
            if (root is ViewGroup group)
            {
                foreach (var child in group.Children.ToList())
                {
                    foreach (var view in VisibleViews(child))
                    {
                        yield return view;
                    }
                }
            }
        }

        /// <summary>
        /// The top window: the last dialog or popup when one is open, else null (the activity's).
        /// </summary>
        internal static object TopWindow()
        {
            lock (Os.Windows)
            {
                return Os.Windows.LastOrDefault();
            }
        }

        private void WaitIdle()
        {
            if (!UiThread.WaitIdle(IdleTimeout))
            {
                _notes.Add("the app is still busy after " + IdleTimeout.TotalSeconds.ToString(CultureInfo.InvariantCulture) + " s");
            }
        }

        private List<Exception> NewCrashes()
        {
            lock (UiThread.Crashes)
            {
                if (_crashesShown > UiThread.Crashes.Count)
                {
                    _crashesShown = 0;
                }

                var crashes = UiThread.Crashes.Skip(_crashesShown).ToList();
                _crashesShown = UiThread.Crashes.Count;
                return crashes;
            }
        }

        /// <summary>
        /// Runs a command on the UI thread; the answer is a note for the screen, or null.
        /// </summary>
        private static string Run(string verb, string argument)
        {
            switch (verb)
            {
                case "":
                case "wait":
                case "screen":
                    return null;
                case "tap":
                    return TapView(argument.Trim());
                case "type":
                    return TypeText(argument);
                case "done":
                    return PressDone(argument.Trim());
                case "menu":
                    return SelectMenuItem(argument.Trim());
                case "nav":
                    return SelectDrawerEntry(argument.Trim());
                case "dialog":
                    return DialogChoice(argument.Trim());
                case "set":
                    return SetValue(argument.Trim());
                case "scan":
                    return ShowCamera(argument.Trim());
                case "network":
                    return SwitchNetwork(argument.Trim());
                case "back":
                    App(() => Os.Back());
                    return null;
                case "start":
                    if (Os.Current != null)
                    {
                        return "the app is open already";
                    }

                    App(() => Os.Launch());
                    return null;
                default:
                    return "unknown command " + verb + " (tap, type, done, menu, nav, dialog, set, scan, network, back, start, wait, screen, quit)";
            }
        }

        private static string TapView(string spec)
        {
            var note = Find(spec, out var view);
            if (note != null)
            {
                return note;
            }

            if (!view.Enabled)
            {
                return spec + " is disabled";
            }

            // A tap goes to the view, or up to the first parent that takes clicks, as on a phone.
            for (var v = view; v != null; v = v.Parent)
            {
                if (!v.Enabled)
                {
                    return "nothing takes a tap on " + spec + " (" + Describe(v) + " is disabled)";
                }

                var handled = false;
                if (!App(() => handled = v.PerformClick()) || handled)
                {
                    return null;
                }
            }

            // A row of a popup list takes its tap as the popup's item click.
            if (TopWindow() is ListPopupWindow popup)
            {
                var row = view;
                while (row.Parent != null)
                {
                    row = row.Parent;
                }

                var position = popup.Rows.ToList().IndexOf(row);
                if (position >= 0)
                {
                    App(() => popup.Click(position));
                    return null;
                }
            }

            // The action bar holds a view for each options menu item; the menu command selects them.
            if (Os.Current != null && Os.Current.ActionBar.Children.Contains(view))
            {
                return "nothing takes a tap on " + spec + " (an options menu item: menu " + spec.Split(':')[0] + ")";
            }

            return "nothing takes a tap on " + spec;
        }

        private static string TypeText(string argument)
        {
            var space = argument.IndexOf(' ');
            var spec = space < 0 ? argument : argument.Substring(0, space);
            var text = space < 0 ? string.Empty : argument.Substring(space + 1);
            var note = FindTextField(spec, out var field);
            if (note != null)
            {
                return note;
            }

            App(() =>
            {
                Focus(field);
                field.Text = text;
            });
            return null;
        }

        private static string PressDone(string spec)
        {
            var note = FindTextField(spec, out var field);
            if (note != null)
            {
                return note;
            }

            App(() =>
            {
                Focus(field);
                field.OnEditorAction(ImeAction.Done);
            });
            return null;
        }

        private static string SelectMenuItem(string spec)
        {
            var activity = Os.Current;
            if (activity == null)
            {
                return "no activity: the app has closed";
            }

            if (TopWindow() != null)
            {
                return "a dialog or popup is open over the menu";
            }

            var note = ParseId(spec, out var id, out var index);
            if (note != null)
            {
                return note;
            }

            var item = Items(activity.OptionsMenu).Where(i => i.ItemId == id).ElementAtOrDefault(index);
            if (item == null)
            {
                return "no menu item " + spec;
            }

            if (!item.IsEnabled || item.ActionView?.Enabled == false)
            {
                return "menu item " + spec + " is disabled";
            }

            App(() => activity.SelectMenuItem(item));
            return null;
        }

        private static string SelectDrawerEntry(string spec)
        {
            var activity = Os.Current;
            if (activity == null)
            {
                return "no activity: the app has closed";
            }

            if (TopWindow() != null)
            {
                return "a dialog or popup is open over the drawer";
            }

            var drawer = Drawer(activity);
            if (drawer == null)
            {
                return "no drawer on " + activity.GetType().Name;
            }

            var note = ParseId(spec, out var id, out var index);
            if (note != null)
            {
                return note;
            }

            var item = Items(drawer.Menu).Where(i => i.ItemId == id).ElementAtOrDefault(index);
            if (item == null)
            {
                return "no drawer entry " + spec;
            }

            if (!item.IsEnabled)
            {
                return "drawer entry " + spec + " is disabled";
            }

            App(() => drawer.Select(item));
            return null;
        }

        private static string DialogChoice(string text)
        {
            if (text.Length == 0)
            {
                return "dialog what? dialog TEXT (a button or an item)";
            }

            var window = TopWindow();
            if (window is Dialog dialog)
            {
                var button = dialog.Buttons.FirstOrDefault(b => Same(b.Item2, text));
                if (button != null)
                {
                    App(() => dialog.Click(button.Item1));
                    return null;
                }

                var item = Array.FindIndex(dialog.Items ?? new string[0], i => Same(i, text));
                if (item >= 0)
                {
                    App(() => dialog.Click(item));
                    return null;
                }

                return "no button or item \"" + text + "\" in the dialog";
            }

            if (window is ListPopupWindow popup)
            {
                var rows = popup.Rows.ToList();
                var position = rows.FindIndex(row => VisibleViews(row).OfType<TextView>().Any(t => Same(t.Text, text)));
                if (position < 0)
                {
                    return "no row \"" + text + "\" in the popup";
                }

                App(() => popup.Click(position));
                return null;
            }

            return "no dialog or popup is open";
        }

        private static string SetValue(string argument)
        {
            var space = argument.IndexOf(' ');
            if (space < 0)
            {
                return "set what? set ID VALUE or set date YYYY-MM-DD";
            }

            var spec = argument.Substring(0, space);
            var value = argument.Substring(space + 1).Trim();
            if (spec == "date" && TopWindow() is DatePickerDialog picker)
            {
                if (!DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                {
                    return "not a date (YYYY-MM-DD): " + value;
                }

                picker.Date = date;
                return null;
            }

            if (spec == "date" && ResourceTable.IdOf("Id", spec) == 0)
            {
                return "no date picker is open";
            }

            var note = Find(spec, out var view);
            if (note != null)
            {
                return note;
            }

            if (!(view is NumberPicker numbers))
            {
                return spec + " is a " + view.GetType().Name + ", not a number picker";
            }

            if (!view.Enabled)
            {
                return spec + " is disabled";
            }

            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
            {
                return "not a number: " + value;
            }

            if (numbers.MaxValue >= numbers.MinValue && (number < numbers.MinValue || number > numbers.MaxValue))
            {
                return spec + " takes " + numbers.MinValue + " to " + numbers.MaxValue + ", not " + number;
            }

            App(() => numbers.Value = number);
            return null;
        }

        private static string ShowCamera(string text)
        {
            if (text.Length == 0)
            {
                return "scan what? scan TEXT or scan cancel";
            }

            var scan = Os.PendingScan;
            if (scan == null || scan.Task.IsCompleted)
            {
                return "the camera is not open";
            }

            scan.TrySetResult(string.Equals(text, "cancel", StringComparison.OrdinalIgnoreCase) ? null : text);
            return null;
        }

        private static string SwitchNetwork(string state)
        {
            switch (state.ToLowerInvariant())
            {
                case "on":
                    Os.NetworkOn = true;
                    return null;
                case "off":
                    Os.NetworkOn = false;
                    return null;
                default:
                    return "network on or network off, not " + state;
            }
        }

        /// <summary>
        /// Finds the N-th visible view with an id in the top window: the top dialog's content or
        /// the top popup's rows when one is open, else the current activity's window. Answers a
        /// note when there is none.
        /// </summary>
        private static string Find(string spec, out View view)
        {
            view = null;
            var note = ParseId(spec, out var id, out var index);
            if (note != null)
            {
                return note;
            }

            var window = TopWindow();
            IEnumerable<View> roots;
            if (window is Dialog dialog)
            {
                roots = dialog.ContentView != null ? new[] { dialog.ContentView } : new View[0];
            }
            else if (window is ListPopupWindow popup)
            {
                roots = popup.Rows.ToList();
            }
            else if (Os.Current != null)
            {
                roots = new View[] { Os.Current.Decor };
            }
            else
            {
                return "no activity: the app has closed";
            }

            view = roots.SelectMany(VisibleViews).Where(v => v.Id == id).ElementAtOrDefault(index);
            return view == null ? "no visible view " + spec + (window != null ? " in the " + (window is Dialog ? "dialog" : "popup") : string.Empty) : null;
        }

        private static string FindTextField(string spec, out TextView field)
        {
            field = null;
            var note = Find(spec, out var view);
            if (note != null)
            {
                return note;
            }

            field = view as TextView;
            if (field == null)
            {
                return spec + " is a " + view.GetType().Name + ", not a text field";
            }

            return view.Enabled ? null : spec + " is disabled";
        }

        /// <summary>
        /// Reads "name" or "name:N" (N from 1): a Resource.Id name of the app, or a number.
        /// </summary>
        private static string ParseId(string spec, out int id, out int index)
        {
            id = 0;
            index = 0;
            if (spec.Length == 0)
            {
                return "which view? give an id";
            }

            var name = spec;
            var colon = spec.LastIndexOf(':');
            if (colon >= 0)
            {
                name = spec.Substring(0, colon);
                if (!int.TryParse(spec.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out var n) || n < 1)
                {
                    return "not a position (1, 2, …): " + spec.Substring(colon + 1);
                }

                index = n - 1;
            }

            id = ResourceTable.IdOf("Id", name);
            if (id == 0 && !int.TryParse(name, NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
            {
                return "no id " + name;
            }

            return null;
        }

        private static void Focus(TextView field)
        {
            var activity = field.Context as Activity ?? Os.Current;
            if (activity != null)
            {
                activity.CurrentFocus = field;
            }
        }

        internal static IReadOnlyList<IMenuItem> Items(IMenu menu) => (menu as Android.Views.Menu)?.Items ?? new IMenuItem[0];

        /// <summary>
        /// The activity's drawer: its first visible navigation view.
        /// </summary>
        internal static NavigationView Drawer(Activity activity) => VisibleViews(activity.Decor).OfType<NavigationView>().FirstOrDefault();

        private static string Describe(View view) => view.GetType().Name + (ResourceTable.NameOf(view.Id) is string name ? " " + name : string.Empty);

        private static bool Same(string shown, string asked) => string.Equals((shown ?? string.Empty).Trim(), asked.Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Runs the app's code for a command as the UI thread would: what it throws is a crash of
        /// the app, kept for the screen. False when it crashed.
        /// </summary>
        private static bool App(Action call)
        {
            try
            {
                call();
                return true;
            }
            catch (Exception e)
            {
                lock (UiThread.Crashes)
                {
                    UiThread.Crashes.Add(e);
                }

                return false;
            }
        }
    }
}
