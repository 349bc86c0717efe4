// Stand-in for Android, written for this app: text spans, layout transitions, the web view, EXIF,
// the media store's names and cursors, and the framework's own resource ids.
using System;
using Android.Content;
using Android.StandIn;
using Android.Util;
using Android.Views;

namespace Android.Text
{
    public enum SpanTypes
    {
        ExclusiveExclusive = 33,
    }

    public class SpannableString : Java.Lang.Object, Java.Lang.ICharSequence
    {
        private readonly string _text;

        public SpannableString(string source)
        {
            _text = source;
        }

        /// <summary>
        /// The phone shows text without its styles, so a span changes nothing that the screen shows.
        /// </summary>
        public void SetSpan(Java.Lang.Object what, int start, int end, SpanTypes flags)
        {
        }

        public override string ToString() => _text;
    }

    public class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(string text, int start, int before, int after)
        {
            Text = text;
            Start = start;
            BeforeCount = before;
            AfterCount = after;
        }

        public string Text { get; }

        public int Start { get; }

        public int BeforeCount { get; }

        public int AfterCount { get; }
    }
}

namespace Android.Text.Style
{
    public class AbsoluteSizeSpan : Java.Lang.Object
    {
        public AbsoluteSizeSpan(int size, bool dip)
        {
        }
    }
}

namespace Android.Animation
{
    public enum LayoutTransitionType
    {
        Changing = 4,
    }

    public class LayoutTransition : Java.Lang.Object
    {
        public void EnableTransitionType(LayoutTransitionType transitionType)
        {
        }
    }
}

namespace Android.Webkit
{
    public class WebViewClient : Java.Lang.Object
    {
        public virtual void OnPageFinished(WebView view, string url)
        {
        }
    }

    /// <summary>
    /// A web view keeps the HTML that it was given; the screen shows its text. Once loaded, its
    /// client hears that the page has finished, as on a phone.
    /// </summary>
    public class WebView : ViewGroup
    {
        private WebViewClient _client;

        public WebView(Context context) : base(context)
        {
        }

        public WebView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public string Html { get; private set; }

        public void SetWebViewClient(WebViewClient client) => _client = client;

        public void LoadDataWithBaseURL(string baseUrl, string data, string mimeType, string encoding, string historyUrl)
        {
            Html = data;
            UiThread.Post(() => _client?.OnPageFinished(this, baseUrl));
        }
    }
}

namespace Android.Media
{
    public enum Orientation
    {
        Undefined = 0,
        Normal = 1,
    }

    /// <summary>
    /// The phone's pictures carry no orientation of their own: every tag reads as its default.
    /// </summary>
    public class ExifInterface : Java.Lang.Object
    {
        public const string TagOrientation = "Orientation";

        public ExifInterface(string filename)
        {
        }

        public int GetAttributeInt(string tag, int defaultValue) => defaultValue;
    }
}

namespace Android.Provider
{
    public static class MediaStore
    {
        public static class Images
        {
            public static class Media
            {
                public static Android.Net.Uri ExternalContentUri { get; } = Android.Net.Uri.Parse("content://media/external/images/media");

                public static class InterfaceConsts
                {
                    public const string Data = "_data";
                }
            }
        }
    }
}

namespace Android.Database
{
    public interface ICursor : IDisposable
    {
        bool MoveToFirst();

        string GetString(int columnIndex);

        int GetColumnIndex(string columnName);

        void Close();
    }
}

// Namespaces that the app imports without using anything in them.
namespace Android.Opengl
{
    internal static class NamespaceMarker
    {
    }
}

namespace Android.Text.Method
{
    internal static class NamespaceMarker
    {
    }
}

namespace Android
{
    /// <summary>
    /// The framework's own resources that the app names.
    /// </summary>
    public sealed class Resource
    {
        public sealed class String
        {
            public const int Cancel = 0x01040001;
            public const int Ok = 0x01040002;
            public const int No = 0x01040003;
            public const int Yes = 0x01040004;
            public const int DialogAlertTitle = 0x01040005;
        }

        public sealed class Attribute
        {
            public const int ActionBarSize = 0x01010001;
        }
    }
}
