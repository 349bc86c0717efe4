// Stand-in for Android, written for this app: contexts, intents, shared preferences and the content
// resolver. Preferences persist as files under the device's data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.Graphics.Drawables;
using Android.StandIn;

namespace Android.Content
{
    /// <summary>
    /// Contexts, intents and preferences for the app. Each GetSharedPreferences call loads a fresh
    /// object from its file under the data folder, and Commit writes the whole map back as XML, so
    /// a copy opened earlier never sees another copy's commits.
    /// </summary>
    public enum FileCreationMode
    {
        Private = 0,
    }

    public abstract class Context : Java.Lang.Object
    {
        public const string ConnectivityService = "connectivity";
        public const string InputMethodService = "input_method";

        public virtual Android.Content.Res.Resources Resources => Android.Content.Res.Resources.App;

        public ContentResolver ContentResolver { get; } = new ContentResolver();

        public Java.IO.File FilesDir
        {
            get
            {
                var path = Path.Combine(Os.DataDir, "files");
                Directory.CreateDirectory(path);
                return new Java.IO.File(path);
            }
        }

        public Java.Lang.Object GetSystemService(string name)
        {
            switch (name)
            {
                case ConnectivityService: return new Android.Net.ConnectivityManager();
                case InputMethodService: return new Android.Views.InputMethods.InputMethodManager();
                default: return null;
            }
        }

        public string GetString(int resId) => Resources.GetString(resId);

        public Drawable GetDrawable(int id) => new Drawable(ResourceTable.NameOf(id));

        /// <summary>
        /// Each call builds a new object read from disk, unlike Android, which hands back one
        /// shared object per name within a process.
        /// </summary>
        public ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => new SharedPreferences(name);

        public virtual void StartActivity(Intent intent) => Os.StartActivity(this, intent, -1, null);
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";

        private readonly Dictionary<string, object> _extras = new Dictionary<string, object>();

        public Intent()
        {
        }

        public Intent(Context packageContext, Type type)
        {
            Component = type;
        }

        public Intent(string action, Android.Net.Uri uri)
        {
            Action = action;
            Data = uri;
        }

        public string Action { get; }

        public Android.Net.Uri Data { get; }

        /// <summary>
        /// The activity class that the intent names; null for an action handled by another app.
        /// </summary>
        public Type Component { get; }

        public Intent PutExtra(string name, int value) => Put(name, value);

        public Intent PutExtra(string name, bool value) => Put(name, value);

        public Intent PutExtra(string name, string value) => Put(name, value);

        public bool GetBooleanExtra(string name, bool defaultValue) => _extras.TryGetValue(name, out var v) && v is bool b ? b : defaultValue;

        public int GetIntExtra(string name, int defaultValue) => _extras.TryGetValue(name, out var v) && v is int i ? i : defaultValue;

        public string GetStringExtra(string name) => _extras.TryGetValue(name, out var v) ? v as string : null;

        private Intent Put(string name, object value)
        {
            _extras[name] = value;
            return this;
        }
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which)
        {
            Which = which;
        }

        public int Which { get; }
    }

    public interface ISharedPreferences : IDisposable
    {
        string GetString(string key, string defValue);

        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor : IDisposable
    {
        ISharedPreferencesEditor PutString(string key, string value);

        ISharedPreferencesEditor Remove(string key);

        bool Commit();
    }

    /// <summary>
    /// A preferences file under the device's data folder, kept as Android keeps it: a map of named
    /// strings in XML.
    /// </summary>
    internal sealed class SharedPreferences : Java.Lang.Object, ISharedPreferences, ISharedPreferencesEditor
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _values;

        public SharedPreferences(string name)
        {
            _path = Path.Combine(Os.DataDir, "shared_prefs", name + ".xml");
            _values = File.Exists(_path)
                ? XDocument.Load(_path).Root.Elements("string").ToDictionary(e => (string)e.Attribute("name"), e => e.Value)
                : new Dictionary<string, string>();
        }

        public string GetString(string key, string defValue) => _values.TryGetValue(key, out var value) ? value : defValue;

        /// <summary>
        /// The editor is the preferences object itself, so PutString and Remove show in GetString
        /// before Commit, unlike Android, whose editor holds its changes until it commits.
        /// </summary>
        public ISharedPreferencesEditor Edit() => this;

        public ISharedPreferencesEditor PutString(string key, string value)
        {
            if (value == null)
            {
                _values.Remove(key);
            }
            else
            {
                _values[key] = value;
            }

            return this;
        }

        public ISharedPreferencesEditor Remove(string key)
        {
            _values.Remove(key);
            return this;
        }

        public bool Commit()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            new XDocument(new XElement("map", _values.Select(v => new XElement("string", new XAttribute("name", v.Key), v.Value)))).Save(_path);
            // A failed write throws here, so the method only ever answers true, unlike Android,
            // which answers false.
            return true;
        }
    }

    public class ContentResolver : Java.Lang.Object
    {
        /// <summary>
        /// Opens a file named by a file URI or a plain path; the phone keeps its pictures as files.
        /// </summary>
        public Stream OpenInputStream(Android.Net.Uri uri) => File.OpenRead(uri.Path);

        /// <summary>
        /// The phone has no media store: a query answers no rows.
        /// </summary>
        public Android.Database.ICursor Query(Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder) => null;
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0,
    }
}

namespace Android.Content.Res
{
    public class Resources : Java.Lang.Object
    {
        internal static readonly Resources App = new Resources();

        public static Resources System { get; } = App;

        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();

        public int GetDimensionPixelSize(int id) => (int)Math.Round(ResourceTable.GetDimension(id));

        public bool GetBoolean(int id) => ResourceTable.GetBoolean(id);

        public int GetInteger(int id) => ResourceTable.GetInteger(id);

        public string GetString(int id) => ResourceTable.GetString(id);

        public class Theme : Java.Lang.Object
        {
            /// <summary>
            /// Resolves the theme attributes that the app reads; the action bar is 56dp high.
            /// </summary>
            public bool ResolveAttribute(int resid, Android.Util.TypedValue outValue, bool resolveRefs)
            {
                if (resid != Android.Resource.Attribute.ActionBarSize)
                {
                    return false;
                }

                outValue.Data = (56 << 8) | (int)Android.Util.ComplexUnitType.Dip;
                return true;
            }
        }

        public class NotFoundException : Exception
        {
            public NotFoundException(string message) : base(message)
            {
            }
        }
    }
}
