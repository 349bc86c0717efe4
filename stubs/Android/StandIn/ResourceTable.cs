// Stand-in for Android, written for this app: the app's resources as the phone reads them. Ids and
// names come from the app's generated Resource class; values, layouts and menus from the Resources
// folder that the build copies beside the app.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Android.StandIn
{
    public static class ResourceTable
    {
        public static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";
        public static readonly XNamespace AppNs = "http://schemas.android.com/apk/res-auto";

        private static readonly Dictionary<int, Tuple<string, string>> Names = new Dictionary<int, Tuple<string, string>>();
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, string> Values = new Dictionary<string, string>();
        private static readonly Dictionary<string, XDocument> Documents = new Dictionary<string, XDocument>();

        // The framework's own resources that the app names through Android.Resource.
        private static readonly Dictionary<int, string> FrameworkStrings = new Dictionary<int, string>
        {
            { Android.Resource.String.Ok, "OK" },
            { Android.Resource.String.Cancel, "Cancel" },
            { Android.Resource.String.Yes, "Yes" },
            { Android.Resource.String.No, "No" },
            { Android.Resource.String.DialogAlertTitle, "Alert" },
        };

        public static string Folder { get; private set; }

        /// <summary>
        /// Reads the ids of the app's Resource class and the values under its Resources folder.
        /// </summary>
        public static void Load(Assembly app)
        {
            Folder = Path.Combine(Path.GetDirectoryName(app.Location), "Resources");
            var resource = app.GetTypes().First(t => t.Name == "Resource" && t.GetNestedType("Id") != null);
            foreach (var kind in resource.GetNestedTypes())
            {
                foreach (var field in kind.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.IsLiteral))
                {
                    var id = (int)field.GetRawConstantValue();
                    Names[id] = Tuple.Create(kind.Name, field.Name);
                    Ids[kind.Name + "/" + field.Name] = id;
                }
            }

            // Only the default values folder is read; Android also picks qualified folders such as
            // values-fr or values-land to match the device's language and configuration.
            var values = Path.Combine(Folder, "values");
            if (!Directory.Exists(values))
            {
                return;
            }

            foreach (var file in Directory.GetFiles(values, "*.xml"))
            {
                foreach (var element in XDocument.Load(file).Root.Elements())
                {
                    var name = (string)element.Attribute("name");
                    var kind = KindOf(element.Name.LocalName == "item" ? (string)element.Attribute("type") : element.Name.LocalName);
                    if (name != null && kind != null)
                    {
                        Values[kind + "/" + name.Replace('.', '_')] = element.Name.LocalName == "string-array"
                            ? string.Join("\n", element.Elements("item").Select(i => Unescape(i.Value)))
                            : Unescape(element.Value);
                    }
                }
            }
        }

        /// <summary>
        /// The Resource class name of a resource kind as aapt spells it in XML (string, dimen, …).
        /// </summary>
        public static string KindOf(string xmlKind)
        {
            switch (xmlKind)
            {
                case "string": return "String";
                case "color": return "Color";
                case "dimen": return "Dimension";
                case "integer": return "Integer";
                case "bool": return "Boolean";
                case "id": return "Id";
                case "layout": return "Layout";
                case "menu": return "Menu";
                case "drawable": return "Drawable";
                case "anim": return "Animation";
                case "animator": return "Animator";
                case "style": return "Style";
                case "string-array": return "Array";
                default: return null;
            }
        }

        public static string NameOf(int id) => Names.TryGetValue(id, out var name) ? name.Item2 : null;

        public static int IdOf(string kind, string name) => Ids.TryGetValue(kind + "/" + name, out var id) ? id : 0;

        /// <summary>
        /// The id of a reference such as "@+id/recycler" or "@layout/app"; 0 when it names nothing.
        /// </summary>
        public static int IdOfReference(string reference)
        {
            if (string.IsNullOrEmpty(reference) || reference[0] != '@')
            {
                return 0;
            }

            var slash = reference.IndexOf('/');
            var kind = KindOf(reference.Substring(1, slash - 1).TrimStart('+'));
            return kind == null ? 0 : IdOf(kind, reference.Substring(slash + 1).Replace('.', '_'));
        }

        public static string GetString(int id)
        {
            // Framework strings come out as fixed English text here, whereas Android gives them in
            // the device's language.
            if (FrameworkStrings.TryGetValue(id, out var text))
            {
                return text;
            }

            return Value(id, "String");
        }

        /// <summary>
        /// A text attribute: a "@string/…" reference is looked up, anything else is taken as written.
        /// </summary>
        public static string Text(string value)
        {
            if (value == null || !value.StartsWith("@"))
            {
                return value;
            }

            return GetString(IdOfReference(value));
        }

        public static int GetColor(int id) => ParseColor(Value(id, "Color"));

        public static int ParseColor(string value)
        {
            value = value.TrimStart('#');
            var argb = uint.Parse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            if (value.Length <= 6)
            {
                argb |= 0xFF000000;
            }

            return unchecked((int)argb);
        }

        public static int GetInteger(int id) => int.Parse(Value(id, "Integer"), CultureInfo.InvariantCulture);

        public static bool GetBoolean(int id) => bool.Parse(Value(id, "Boolean"));

        /// <summary>
        /// A dimension in pixels at the device's density ("16dp", "12sp", "4px").
        /// </summary>
        public static float GetDimension(int id) => ParseDimension(Value(id, "Dimension"));

        public static float ParseDimension(string value)
        {
            var unit = new string(value.Where(char.IsLetter).ToArray());
            var number = float.Parse(value.Substring(0, value.Length - unit.Length), CultureInfo.InvariantCulture);
            // sp is multiplied by the plain density here, whereas Android uses the scaled density
            // that includes the user's font size; in, mm and pt are also multiplied by density
            // rather than converted by Android's own factors.
            return unit == "px" ? number : number * Android.Content.Res.Resources.System.DisplayMetrics.Density;
        }

        public static string[] GetStringArray(int id) => Value(id, "Array").Split('\n');

        /// <summary>
        /// The XML of a file resource (layout, menu, anim, …) by its id.
        /// </summary>
        public static XDocument GetXml(int id)
        {
            if (!Names.TryGetValue(id, out var name))
            {
                throw new Android.Content.Res.Resources.NotFoundException("Resource ID #0x" + id.ToString("x"));
            }

            var folder = name.Item1 == "Animation" ? "anim" : name.Item1.ToLowerInvariant();
            var path = Path.Combine(Folder, folder, name.Item2 + ".xml");
            lock (Documents)
            {
                if (!Documents.TryGetValue(path, out var document))
                {
                    Documents[path] = document = XDocument.Load(path);
                }

                return document;
            }
        }

        private static string Value(int id, string kind)
        {
            if (Names.TryGetValue(id, out var name) && name.Item1 == kind && Values.TryGetValue(kind + "/" + name.Item2, out var value))
            {
                return value;
            }

            throw new Android.Content.Res.Resources.NotFoundException("Resource ID #0x" + id.ToString("x"));
        }

        private static string Unescape(string value)
        {
            return value.Replace("\\'", "'").Replace("\\\"", "\"").Replace("\\n", "\n").Trim();
        }
    }
}
