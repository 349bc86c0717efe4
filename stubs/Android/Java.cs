// Stand-in for Android, written for this app: the Java types that Xamarin binds and the app uses.
using System;
using System.IO;
using System.Net.Http;

namespace Java.Lang
{
    /// <summary>
    /// The base of every bound type. It can also carry a plain value, as Xamarin's conversions from
    /// int and string do (a view's Tag, for instance).
    /// </summary>
    public class Object : IDisposable
    {
        private readonly object _value;

        public Object()
        {
        }

        private Object(object value)
        {
            _value = value;
        }

        public static implicit operator Object(int value) => new Object(value);

        public static implicit operator Object(string value) => new Object(value);

        public static explicit operator int(Object value) => (int)value._value;

        public static explicit operator string(Object value) => (string)value?._value;

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        public override string ToString() => _value?.ToString() ?? base.ToString();
    }

    public interface ICharSequence
    {
    }

    public class IllegalStateException : System.Exception
    {
        public IllegalStateException(string message) : base(message)
        {
        }
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path)
        {
            AbsolutePath = System.IO.Path.GetFullPath(path);
        }

        public string AbsolutePath { get; }
    }

    public class IOException : System.Exception
    {
        public IOException(string message) : base(message)
        {
        }
    }
}

namespace Java.Net
{
    public class URL : Java.Lang.Object
    {
        private readonly string _spec;

        public URL(string spec)
        {
            _spec = spec;
        }

        public URLConnection OpenConnection() => new URLConnection(_spec);
    }

    public class URLConnection : Java.Lang.Object
    {
        private static readonly HttpClient Client = new HttpClient();
        private readonly string _spec;

        internal URLConnection(string spec)
        {
            _spec = spec;
        }

        /// <summary>
        /// The body of the URL, read in full.
        /// </summary>
        public Stream InputStream
        {
            get
            {
                try
                {
                    return new MemoryStream(Client.GetByteArrayAsync(_spec).GetAwaiter().GetResult());
                }
                catch (HttpRequestException e)
                {
                    throw new Java.IO.IOException(e.Message);
                }
            }
        }
    }
}

// Namespaces that the app imports without using anything in them.
namespace Java.Interop
{
    internal static class NamespaceMarker
    {
    }
}

namespace Java.Security.Spec
{
    internal static class NamespaceMarker
    {
    }
}
