// Stand-in for Android, written for this app: colours, drawables and bitmaps. A bitmap keeps the
// encoded bytes of its image and the size read from the file's header; scaling and rotating change
// only that size, and compressing writes the bytes back as they are.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Android.Graphics
{
    /// <summary>
    /// Colours, a matrix that records only scale factors and an angle, bitmaps, and a decoder that
    /// takes an image's size from its header. CreateBitmap turns the matrix's numbers into the new
    /// bitmap's size.
    /// </summary>
    public struct Color
    {
        private readonly int _argb;

        public Color(int argb)
        {
            _argb = argb;
        }

        public static Color Red => new Color(unchecked((int)0xFFFF0000));

        public static Color Gray => new Color(unchecked((int)0xFF888888));

        public static Color White => new Color(unchecked((int)0xFFFFFFFF));

        public static Color Transparent => new Color(0);

        public int ToArgb() => _argb;

        public override string ToString() => "#" + _argb.ToString("X8");
    }

    public static class PorterDuff
    {
        public enum Mode
        {
            SrcIn = 5,
        }
    }

    public class Rect : Java.Lang.Object
    {
        /// <summary>
        /// The edges are not kept, unlike Android's Rect, which stores them as its left, top, right
        /// and bottom.
        /// </summary>
        public Rect(int left, int top, int right, int bottom)
        {
        }
    }

    public class Matrix : Java.Lang.Object
    {
        internal float ScaleX { get; private set; } = 1;

        internal float ScaleY { get; private set; } = 1;

        internal float Degrees { get; private set; }

        public void SetScale(float sx, float sy)
        {
            ScaleX = sx;
            ScaleY = sy;
            Degrees = 0;
        }

        public void SetRotate(float degrees)
        {
            ScaleX = 1;
            ScaleY = 1;
            Degrees = degrees;
        }

        public bool PostScale(float sx, float sy)
        {
            ScaleX *= sx;
            ScaleY *= sy;
            return true;
        }
    }

    public class Bitmap : Java.Lang.Object
    {
        internal Bitmap(byte[] data, int width, int height)
        {
            Data = data;
            Width = width;
            Height = height;
        }

        /// <summary>
        /// The encoded image that the bitmap was read from.
        /// </summary>
        internal byte[] Data { get; }

        public int Width { get; }

        public int Height { get; }

        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter) => new Bitmap(src.Data, dstWidth, dstHeight);

        public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height, Matrix m, bool filter)
        {
            // x and y are ignored, and an angle that is not a multiple of 90 degrees keeps the
            // rectangle unturned, whereas Android crops at x, y and grows the result to hold the
            // turned rectangle. For example, 400 by 300 with a 90-degree turn gives 300 by 400.
            var quarterTurns = (int)Math.Round(m.Degrees / 90) % 2 != 0;
            var w = (int)Math.Round(width * Math.Abs(m.ScaleX));
            var h = (int)Math.Round(height * Math.Abs(m.ScaleY));
            return quarterTurns ? new Bitmap(source.Data, h, w) : new Bitmap(source.Data, w, h);
        }

        public Task<bool> CompressAsync(CompressFormat format, int quality, Stream stream)
        {
            // Format and quality are ignored, whereas Android encodes the pixels in the format
            // asked for.
            stream.Write(Data, 0, Data.Length);
            return Task.FromResult(true);
        }

        public enum CompressFormat
        {
            Jpeg = 0,
            Png = 1,
        }
    }

    public static class BitmapFactory
    {
        public class Options : Java.Lang.Object
        {
            public bool InJustDecodeBounds { get; set; }

            public int InSampleSize { get; set; }

            public int OutWidth { get; set; }

            public int OutHeight { get; set; }
        }

        public static Bitmap DecodeFile(string pathName) => File.Exists(pathName) ? Decode(File.ReadAllBytes(pathName), null) : null;

        public static Bitmap DecodeByteArray(byte[] data, int offset, int length) => Decode(new ArraySegment<byte>(data, offset, length).ToArray(), null);

        public static Task<Bitmap> DecodeFileAsync(string pathName) => Task.FromResult(DecodeFile(pathName));

        public static Task<Bitmap> DecodeFileAsync(string pathName, Options opts) => Task.FromResult(File.Exists(pathName) ? Decode(File.ReadAllBytes(pathName), opts) : null);

        public static Task<Bitmap> DecodeStreamAsync(Stream stream) => DecodeStreamAsync(stream, null, null);

        public static async Task<Bitmap> DecodeStreamAsync(Stream stream, Rect outPadding, Options opts)
        {
            using (var memory = new MemoryStream())
            {
                await stream.CopyToAsync(memory);
                return Decode(memory.ToArray(), opts);
            }
        }

        /// <summary>
        /// Reads the size from a PNG, JPEG or GIF header; null for data that is no image. With
        /// InJustDecodeBounds only the options' size is filled; a sample size divides the size.
        /// </summary>
        private static Bitmap Decode(byte[] data, Options opts)
        {
            var size = ReadSize(data);
            if (size == null)
            {
                return null;
            }

            // The decoder takes the power of two at or below the sample size asked for.
            var sample = 1;
            while (sample * 2 <= (opts?.InSampleSize ?? 1))
            {
                sample *= 2;
            }

            var width = size.Item1 / sample;
            var height = size.Item2 / sample;
            if (opts != null)
            {
                opts.OutWidth = width;
                opts.OutHeight = height;
                if (opts.InJustDecodeBounds)
                {
                    return null;
                }
            }

            return new Bitmap(data, width, height);
        }

        private static Tuple<int, int> ReadSize(byte[] d)
        {
            if (d.Length >= 24 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G')
            {
                return Tuple.Create(BigEndian(d, 16, 4), BigEndian(d, 20, 4));
            }

            if (d.Length >= 10 && d[0] == 'G' && d[1] == 'I' && d[2] == 'F')
            {
                return Tuple.Create(d[6] | d[7] << 8, d[8] | d[9] << 8);
            }

            if (d.Length >= 4 && d[0] == 0xFF && d[1] == 0xD8)
            {
                // Walk the JPEG segments to the start-of-frame marker, which holds the size.
                var i = 2;
                while (i + 9 < d.Length && d[i] == 0xFF)
                {
                    var marker = d[i + 1];
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    {
                        return Tuple.Create(BigEndian(d, i + 7, 2), BigEndian(d, i + 5, 2));
                    }

                    i += 2 + BigEndian(d, i + 2, 2);
                }
            }

            return null;
        }

        private static int BigEndian(byte[] d, int offset, int count)
        {
            var value = 0;
            for (var i = 0; i < count; i++)
            {
                value = value << 8 | d[offset + i];
            }

            return value;
        }
    }
}

namespace Android.Graphics.Drawables
{
    /// <summary>
    /// A drawable keeps the name of its resource and the colour filter last set on it.
    /// </summary>
    public class Drawable : Java.Lang.Object
    {
        internal Drawable(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public Color? ColorFilter { get; private set; }

        public void SetColorFilter(Color color, PorterDuff.Mode mode) => ColorFilter = color;
    }

    public class LayerDrawable : Drawable
    {
        private readonly Drawable[] _layers;

        public LayerDrawable(params Drawable[] layers) : base("layers")
        {
            _layers = layers;
        }

        public Drawable GetDrawable(int index) => _layers[index];
    }
}
