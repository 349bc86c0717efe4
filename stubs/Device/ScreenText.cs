// Stand-in for the phone, written for this app: the screen as text. One thing a line: the activity
// and its title, the options menu, the drawer, every visible view of the content (type, id name, text
// or state; nesting by indent; recycler items numbered), the open dialogs and popups, then the toasts
// and opened URLs since the last screen, the network when it is off, a waiting camera, and crashes
// since the last screen. Read on the UI thread.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Android.App;
using Android.Graphics;
using Android.StandIn;
using Android.Support.Design.Widget;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Webkit;
using Android.Widget;

namespace Obbevan.eApp.Device
{
    internal sealed class ScreenText
    {
        private const string Indent = "  ";

        private readonly StringBuilder _text = new StringBuilder();

        private ScreenText()
        {
        }

        /// <summary>
        /// Writes the screen: the device's notes first (each "! …"), then what the phone shows.
        /// Toasts and opened URLs are taken from the phone's lists, which are then cleared.
        /// </summary>
        public static string Render(IEnumerable<string> notes, IEnumerable<Exception> crashes)
        {
            var screen = new ScreenText();
            foreach (var note in notes)
            {
                screen.Line(0, "! " + note);
            }

            screen.WriteActivity(Os.Current);

            List<object> windows;
            lock (Os.Windows)
            {
                windows = Os.Windows.ToList();
            }

            foreach (var window in windows)
            {
                screen.WriteWindow(window);
            }

            // A toast is listed once, on the first screen written after it was shown, and then
            // dropped. On Android it stays up for its set length, however many screens come and
            // go.
            foreach (var toast in Take(Os.Toasts))
            {
                screen.Line(0, "toast " + Quote(toast));
            }

            foreach (var url in Take(Os.OpenedUrls))
            {
                screen.Line(0, "opened " + url);
            }

            if (!Os.NetworkOn)
            {
                screen.Line(0, "network off");
            }

            if (Os.CameraWaiting)
            {
                screen.Line(0, "camera waiting for a code (scan TEXT or scan cancel)");
            }

            foreach (var crash in crashes)
            {
                screen.Line(0, "crash " + DescribeCrash(crash));
            }

            return screen._text.ToString();
        }

        private void WriteActivity(Activity activity)
        {
            if (activity == null)
            {
                Line(0, "no activity: the app has closed");
                return;
            }

            Line(0, Join("activity", activity.GetType().Name, activity.Title != null ? Quote(activity.Title) : null));
            foreach (var item in Phone.Items(activity.OptionsMenu))
            {
                var actionView = item.ActionView;
                Line(0, Join("menu", IdName(item.ItemId), item.Title != null ? Quote(item.Title) : null,
                    item.IsChecked ? "(checked)" : null,
                    !item.IsEnabled || actionView?.Enabled == false ? "(disabled)" : null,
                    actionView?.Animation != null ? "(animating)" : null));
            }

            var drawer = Phone.Drawer(activity);
            if (drawer != null)
            {
                foreach (var item in Phone.Items(drawer.Menu))
                {
                    Line(0, Join("drawer", IdName(item.ItemId), item.Title != null ? Quote(item.Title) : null,
                        item.IsChecked ? "(checked)" : null,
                        item.IsEnabled ? null : "(disabled)"));
                }
            }

            foreach (var child in activity.Content.Children.ToList())
            {
                WriteView(child, 0);
            }
        }

        private void WriteWindow(object window)
        {
            if (window is Dialog dialog)
            {
                var type = dialog.GetType();
                Line(0, Join("dialog",
                    type == typeof(Dialog) || type.Name == "AlertDialog" ? null : type.Name,
                    dialog.TitleText != null ? Quote(dialog.TitleText) : null,
                    dialog is DatePickerDialog picker ? "date " + picker.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null));
                if (dialog.MessageText != null)
                {
                    Line(1, "message " + Quote(dialog.MessageText));
                }

                if (dialog.ContentView != null)
                {
                    WriteView(dialog.ContentView, 1);
                }

                foreach (var button in dialog.Buttons)
                {
                    Line(1, "button " + Quote(button.Item2));
                }

                foreach (var item in dialog.Items ?? new string[0])
                {
                    Line(1, "item " + Quote(item));
                }
            }
            else if (window is ListPopupWindow popup)
            {
                Line(0, Join("popup", popup.AnchorView != null ? "at " + (IdName(popup.AnchorView.Id) ?? popup.AnchorView.GetType().Name) : null));
                var number = 0;
                foreach (var row in popup.Rows.ToList())
                {
                    if (Phone.IsShownItself(row))
                    {
                        Line(1, "#" + ++number);
                        WriteView(row, 2);
                    }
                }
            }
        }

        /// <summary>
        /// A visible view on its line and its children below it, one step further in. A container
        /// with neither id nor state of its own takes no line: its children stand at its place.
        /// The drawer's navigation view is listed with the activity, not here.
        /// </summary>
        private void WriteView(View view, int indent)
        {
            if (!Phone.IsShownItself(view) || view is NavigationView)
            {
                return;
            }

            var name = IdName(view.Id);
            var details = Details(view);
            var group = view as ViewGroup;
            var plain = group != null && name == null && details.Count == 0;
            if (!plain)
            {
                Line(indent, Join(new[] { view.GetType().Name, name }.Concat(details).ToArray()));
            }

            if (group == null)
            {
                return;
            }

            var childIndent = plain ? indent : indent + 1;
            if (view is RecyclerView)
            {
                var number = 0;
                foreach (var item in group.Children.ToList())
                {
                    if (Phone.IsShownItself(item))
                    {
                        Line(childIndent, "#" + ++number);
                        WriteView(item, childIndent + 1);
                    }
                }

                return;
            }

            foreach (var child in group.Children.ToList())
            {
                WriteView(child, childIndent);
            }
        }

        /// <summary>
        /// What a view shows besides its type and id: its text, progress, image, value, the
        /// properties that the app's own views expose, its background, and whether it is disabled
        /// or animating.
        /// </summary>
        private static List<string> Details(View view)
        {
            var details = new List<string>();
            switch (view)
            {
                case TextView text:
                    details.Add(TextOf(text));
                    if (text is Button button)
                    {
                        var sides = new[] { "left", "top", "right", "bottom" };
                        for (var i = 0; i < sides.Length && i < button.CompoundDrawables.Length; i++)
                        {
                            if (button.CompoundDrawables[i] != null)
                            {
                                details.Add(sides[i] + "=" + button.CompoundDrawables[i].Name);
                            }
                        }
                    }

                    break;
                case ProgressBar progress:
                    details.Add(progress.Horizontal ? progress.Progress + "/" + progress.Max : "spinner");
                    break;
                case ImageView image:
                    if (image.Bitmap != null)
                    {
                        details.Add("image " + image.Bitmap.Width + "x" + image.Bitmap.Height);
                    }

                    if (image.ColorFilter != null)
                    {
                        details.Add("tint " + image.ColorFilter.Value);
                    }

                    break;
                case NumberPicker picker:
                    details.Add("value " + picker.Value + " (" + picker.MinValue + ".." + picker.MaxValue + ")");
                    break;
                case WebView web:
                    details.Add(Quote(HtmlText(web.Html)));
                    break;
                case RecyclerView recycler:
                    details.Add(recycler.ChildCount == 1 ? "1 item" : recycler.ChildCount + " items");
                    break;
            }

            details.AddRange(AppProperties(view));
            if (view.BackgroundColor != null)
            {
                details.Add("bg " + view.BackgroundColor.Value);
            }

            if (!view.Enabled)
            {
                details.Add("(disabled)");
            }

            if (view.Animation != null)
            {
                details.Add("(animating)");
            }

            return details;
        }

        /// <summary>
        /// A text in quotes; an empty one shows its hint in brackets; a password shows as bullets.
        /// </summary>
        private static string TextOf(TextView view)
        {
            var text = view.Text ?? string.Empty;
            if (text.Length == 0 && !string.IsNullOrEmpty(view.Hint))
            {
                return "[" + OneLine(view.Hint) + "]";
            }

            return Quote(view.IsPassword ? new string('•', text.Length) : text);
        }

        /// <summary>
        /// The public readable properties that the app's own view classes declare (the classes
        /// outside the Android namespaces), as Name=value, for values of plain types.
        /// </summary>
        private static IEnumerable<string> AppProperties(View view)
        {
            for (var type = view.GetType(); type != null && !IsFramework(type); type = type.BaseType)
            {
                foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    if (property.GetMethod == null || !property.GetMethod.IsPublic || property.GetIndexParameters().Length > 0 || !IsPlain(property.PropertyType))
                    {
                        continue;
                    }

                    object value;
                    try
                    {
                        value = property.GetValue(view);
                    }
                    catch (TargetInvocationException)
                    {
                        continue;
                    }

                    if (value != null)
                    {
                        yield return property.Name + "=" + Format(value);
                    }
                }
            }
        }

        private static bool IsFramework(Type type) => type.Namespace != null && (type.Namespace.StartsWith("Android.") || type.Namespace.StartsWith("Java.") || type.Namespace == "Android");

        private static bool IsApp(Type type)
        {
            var space = type.Namespace ?? string.Empty;
            return !IsFramework(type) && !space.StartsWith("System") && !space.StartsWith("Microsoft") && !space.StartsWith("Obbevan.eApp.Device");
        }

        private static bool IsPlain(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(Color);
        }

        private static string Format(object value)
        {
            switch (value)
            {
                case string text:
                    return Quote(text);
                case float number:
                    return number.ToString("0.###", CultureInfo.InvariantCulture);
                case double number:
                    return number.ToString("0.###", CultureInfo.InvariantCulture);
                case bool flag:
                    return flag ? "true" : "false";
                case DateTime date:
                    return date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                case IFormattable formattable:
                    return formattable.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return value.ToString();
            }
        }

        /// <summary>
        /// The text of an HTML page: scripts and styles dropped, tags made spaces, entities
        /// decoded, white space run together.
        /// </summary>
        private static string HtmlText(string html)
        {
            if (string.IsNullOrEmpty(html))
            {
                return string.Empty;
            }

            var text = Regex.Replace(html, "<(script|style)\\b.*?</\\1\\s*>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            text = Regex.Replace(text, "<!--.*?-->", " ", RegexOptions.Singleline);
            text = Regex.Replace(text, "<[^>]*>", " ");
            text = WebUtility.HtmlDecode(text);
            return Regex.Replace(text, "\\s+", " ").Trim();
        }

        private static string DescribeCrash(Exception crash)
        {
            while ((crash is TargetInvocationException || crash is AggregateException && ((AggregateException)crash).InnerExceptions.Count == 1) && crash.InnerException != null)
            {
                crash = crash.InnerException;
            }

            var place = PlaceOf(crash);
            return crash.GetType().FullName + ": " + OneLine(crash.Message) + (place != null ? " (in " + place + ")" : string.Empty);
        }

        /// <summary>
        /// Where an exception was thrown, as Class.Method: the first frame in the app's code if
        /// any, else the first frame.
        /// </summary>
        private static string PlaceOf(Exception crash)
        {
            var methods = (new System.Diagnostics.StackTrace(crash, false).GetFrames() ?? new System.Diagnostics.StackFrame[0])
                .Select(f => f.GetMethod())
                .Where(m => m?.DeclaringType != null)
                .ToList();
            var method = methods.FirstOrDefault(m => IsApp(m.DeclaringType)) ?? methods.FirstOrDefault();
            if (method == null)
            {
                return null;
            }

            // An async method runs in a state machine named <Method>d__N, nested in its class.
            var type = method.DeclaringType;
            var name = method.Name;
            var machine = Regex.Match(type.Name, "^<(.+)>d__\\d+$");
            if (machine.Success && type.DeclaringType != null)
            {
                name = machine.Groups[1].Value;
                type = type.DeclaringType;
            }

            return type.Name + "." + name;
        }

        private static List<string> Take(List<string> list)
        {
            lock (list)
            {
                var taken = list.ToList();
                list.Clear();
                return taken;
            }
        }

        private static string IdName(int id) => id == View.NoId || id == 0 ? null : ResourceTable.NameOf(id) ?? id.ToString(CultureInfo.InvariantCulture);

        private static string Quote(string text) => "\"" + OneLine(text) + "\"";

        private static string OneLine(string text) => (text ?? string.Empty).Replace("\r\n", "\\n").Replace("\n", "\\n").Replace("\r", "\\n").Replace("\t", " ");

        private static string Join(params string[] parts) => string.Join(" ", parts.Where(p => !string.IsNullOrEmpty(p)));

        private void Line(int indent, string text)
        {
            for (var i = 0; i < indent; i++)
            {
                _text.Append(Indent);
            }

            _text.Append(text).Append('\n');
        }
    }
}
