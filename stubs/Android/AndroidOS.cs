// Stand-in for Android, written for this app: bundles, the main looper and its handlers, the
// connectivity service (the device's network switch), URIs, metrics and the runtime's marker types.
using System;
using System.Collections.Generic;
using Android.StandIn;

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public string GetString(string key) => _values.TryGetValue(key, out var value) ? value as string : null;

        public int GetInt(string key) => _values.TryGetValue(key, out var value) && value is int i ? i : 0;

        public void PutString(string key, string value) => _values[key] = value;

        public void PutInt(string key, int value) => _values[key] = value;
    }

    public sealed class Looper : Java.Lang.Object
    {
        public static Looper MainLooper { get; } = new Looper();
    }

    public class Handler : Java.Lang.Object
    {
        /// <summary>
        /// The looper is ignored in this stub, whereas Android queues posted actions on that
        /// looper's thread.
        /// </summary>
        public Handler(Looper looper)
        {
        }

        public bool Post(Action action)
        {
            UiThread.Post(action);
            return true;
        }
    }

    public class Message : Java.Lang.Object
    {
    }

    public interface IBinder
    {
    }

    internal sealed class WindowToken : Java.Lang.Object, IBinder
    {
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership
    {
        DoNotTransfer = 0,
        TransferLocalRef = 1,
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }
}

namespace Android.Net
{
    public class ConnectivityManager : Java.Lang.Object
    {
        /// <summary>
        /// Null while the device's network is switched off.
        /// </summary>
        public NetworkInfo ActiveNetworkInfo => StandIn.Os.NetworkOn ? new NetworkInfo() : null;
    }

    public class NetworkInfo : Java.Lang.Object
    {
        public bool IsConnected => StandIn.Os.NetworkOn;
    }

    public class Uri : Java.Lang.Object
    {
        private readonly string _text;

        private Uri(string text)
        {
            _text = text;
        }

        public string Path => System.Uri.TryCreate(_text, UriKind.Absolute, out var uri) ? uri.LocalPath : _text;

        public static Uri Parse(string uriString) => new Uri(uriString);

        public override string ToString() => _text;
    }
}

namespace Android.Util
{
    public interface IAttributeSet
    {
        string GetAttributeValue(string namespaceUri, string name);
    }

    public enum ComplexUnitType
    {
        Px = 0,
        Dip = 1,
        Sp = 2,
    }

    public class DisplayMetrics : Java.Lang.Object
    {
        /// <summary>
        /// The phone's screen: 1080 pixels wide at three pixels a dp.
        /// </summary>
        public float Density { get; } = 3f;

        /// <summary>
        /// Fixed to Density here; on Android it also grows with the user's font size setting.
        /// </summary>
        public float ScaledDensity => Density;

        public int WidthPixels { get; } = 1080;

        public int HeightPixels { get; } = 1920;
    }

    public class TypedValue : Java.Lang.Object
    {
        public int Data { get; set; }

        public static float ApplyDimension(ComplexUnitType unit, float value, DisplayMetrics metrics)
        {
            switch (unit)
            {
                case ComplexUnitType.Dip: return value * metrics.Density;
                case ComplexUnitType.Sp: return value * metrics.ScaledDensity;
                // Units other than dip and sp come back unchanged here, whereas Android also
                // converts points, inches and millimetres.
                default: return value;
            }
        }

        /// <summary>
        /// A complex dimension holds its whole number above the low byte and its unit in the low
        /// nibble.
        /// </summary>
        public static int ComplexToDimensionPixelSize(int data, DisplayMetrics metrics)
        {
            return (int)Math.Round(ApplyDimension((ComplexUnitType)(data & 0xF), data >> 8, metrics));
        }
    }
}
