/*
 * Loads images from file paths, content links or web links into Android bitmaps, and turns them
 * into bytes or files. GetImageBytesOptimizedAsync and the sized LoadImageAsync overload form the
 * main chain. It takes a target box from screen density and makes a header-only read through
 * GetBitmapBoundOptionsAsync to pick a sample size. It then decodes, and RotateIfRequired applies
 * EXIF orientation to local files. Loading runs on the thread pool through Task.Run, and the
 * caught IO failures yield null. GetPath and SaveImageAsync stand apart from this chain and use
 * the application context from MainApplication.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Android.Content.Res;
using Android.Database;
using Android.Media;
using Android.Provider;
using Android.Util;
using Android.Webkit;
using Java.IO;
using Java.Net;
using Android.Graphics;
using Android.Net;
using InputStream = System.IO.Stream;
using Path = System.IO.Path;
using SizeF = System.Drawing.SizeF;

namespace Obbevan.eApp.Mobile.UI.Utils
{
    internal static class ImageUtil
    {
        internal static Task<byte[]> GetImageBytesOptimizedAsync(string path)
        {
            return Task.Run(async () =>
                                {
                                    if (String.IsNullOrWhiteSpace(path))
                                        return null;

                                    var density = Resources.System.DisplayMetrics.Density;

                                    // The box shrinks as density grows: density 2 gives 512 by
                                    // 512, and density 3 about 341 by 341.
                                    float scaleSize = 1024 /density;

                                    var size = new SizeF(scaleSize, scaleSize);

                                    Bitmap bitmap = await LoadImageAsync(path, size, MainApplication.Context);

                                    if (bitmap == null)
                                        return null;

                                    using (var stream = new MemoryStream())
                                    {
                                        var extension = Path.GetExtension(path);

                                        // Only the exact lowercase ".png" extension keeps PNG at
                                        // quality 100; every other path, including ".PNG", is
                                        // re-encoded as JPEG at quality 60.
                                        if (extension == ".png")
                                            await bitmap.CompressAsync(Bitmap.CompressFormat.Png, 100, stream);
                                        else
                                            await bitmap.CompressAsync(Bitmap.CompressFormat.Jpeg, 60, stream);

                                        // The bitmap belongs to this method and is released once
                                        // its bytes are in the stream.
                                        bitmap.Dispose();
                                        GC.Collect();

                                        return stream.ToArray();
                                    }
                                });
        }


        /// <summary>
        ///     Get Bitmap from disk(file OR [content, http, https] url)
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        internal static Task<Bitmap> LoadImageAsync(string path)
        {
            // Decodes at full resolution; content and file images pass through RotateIfRequired,
            // and web images are returned as decoded.
            return Task.Run(async () =>
                                {
                                    if (String.IsNullOrWhiteSpace(path))
                                        return null;

                                    // Only Java.IO.IOException and Java.Lang.IllegalStateException
                                    // become null; any other exception faults the returned task,
                                    // and a path with none of the listed prefixes also gives null.
                                    try
                                    {
                                        if (path.StartsWith("content://"))
                                        {
                                            // RotateIfRequired returns content images unchanged,
                                            // so this call passes the decoded bitmap straight
                                            // through.
                                            using (InputStream stream = MainApplication.Context.ContentResolver.OpenInputStream(Android.Net.Uri.Parse(path)))
                                                return ImageUtil.RotateIfRequired(path, await BitmapFactory.DecodeStreamAsync(stream));
                                        }
                                        else if (path.StartsWith("/") || path.StartsWith("file://"))
                                        {
                                            // The decoder and the EXIF reader take the file's
                                            // path, not its link.
                                            if (path.StartsWith("file://"))
                                                path = Android.Net.Uri.Parse(path).Path;
                                            return ImageUtil.RotateIfRequired(path, await BitmapFactory.DecodeFileAsync(path));
                                        }
                                        else if (path.StartsWith("https://") || path.StartsWith("http://"))
                                        {
                                            using (InputStream stream = new URL(path).OpenConnection().InputStream)
                                                return await BitmapFactory.DecodeStreamAsync(stream);
                                        }
                                    }
                                    catch (Java.IO.IOException)
                                    {
                                    }
                                    catch (Java.Lang.IllegalStateException)
                                    {
                                    }

                                    return null;
                                });
        }

        /// <summary>
        ///     Get Bitmap from disk(file OR [content, http, https] url), Honours requested size
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        internal static Task<Bitmap> LoadImageAsync(string path, SizeF size, Android.Content.Context context)
        {
            return Task.Run(async () =>
                                {
                                    if (String.IsNullOrWhiteSpace(path))
                                        return null;

                                    // Same exception rule as the full-size overload: only the two
                                    // caught Java types yield null.
                                    try
                                    {
                                        if (!path.StartsWith("http") && !path.StartsWith("/"))
                                            path = ImageHelper.GetActualPathFromFile(Android.Net.Uri.Parse(path), context);

                                        var options = await GetBitmapBoundOptionsAsync(path);

                                        // The sample size is the larger side ratio divided by
                                        // density, truncated. Example: a 4000 by 3000 photo, a 512
                                        // box and density 2 give max(7.8, 5.9) / 2 = 3.9, so 3; a
                                        // result of 0 or 1 decodes at full size.
                                        options.InSampleSize =
                                            (int)
                                                (Math.Max(options.OutWidth/size.Width, options.OutHeight/size.Height)
                                                 /Resources.System.DisplayMetrics.Density);

                                        if (path.StartsWith("content://"))
                                        {
                                            using (InputStream stream = MainApplication.Context.ContentResolver.OpenInputStream(Android.Net.Uri.Parse(path)))
                                                return ImageUtil.RotateIfRequired(path, await BitmapFactory.DecodeStreamAsync(stream, null, options));

                                        }
                                        else if (path.StartsWith("/") || path.StartsWith("file://"))
                                        {
                                            return ImageUtil.RotateIfRequired(path, await BitmapFactory.DecodeFileAsync(path, options));

                                        }
                                        else if (path.StartsWith("https://") || path.StartsWith("http://"))
                                        {
                                            // Web images skip the sample size, because
                                            // GetBitmapBoundOptionsAsync reads only content and
                                            // local paths, and are scaled after a full decode
                                            // instead.
                                            using (InputStream stream = new URL(path).OpenConnection().InputStream)
                                            {
                                                Bitmap bitmap = await BitmapFactory.DecodeStreamAsync(stream);
                                                // The ratio is capped at 1, so images shrink but
                                                // never grow. Example: box 512, density 2, a 4096 by
                                                // 2048 image gives max(0.125, 0.25) × 2 = 0.5, so
                                                // 2048 by 1024.
                                                float ratio = Math.Min(Math.Max(size.Width/bitmap.Width, size.Height/bitmap.Height)*Resources.System.DisplayMetrics.Density, 1f);
                                                var scaled = Bitmap.CreateScaledBitmap(bitmap, (int)(bitmap.Width * ratio), (int)(bitmap.Height * ratio), true);
                                                // At a ratio of 1 the scaling hands back the same
                                                // bitmap, which the caller still needs.
                                                if (scaled != bitmap)
                                                    bitmap.Dispose();
                                                return scaled;
                                            }
                                        }
                                    }
                                    catch (Java.IO.IOException)
                                    {
                                    }
                                    catch (Java.Lang.IllegalStateException)
                                    {
                                    }

                                    return null;
                                });
        }

        /// <summary>
        /// Resolves a document link to a media file path in two queries: the first row's first
        /// column gives a document id, and its text after the last colon is looked up as an _id in
        /// external images, whose Data column is returned.
        /// </summary>
        internal static string GetPath(Android.Net.Uri uri)
        {
            ICursor cursor = null;
            string path = "";
            string[] projection = null;

            try
            {
                cursor = MainApplication.Context.ContentResolver.Query(uri, projection, null, null, null);
                cursor.MoveToFirst();

                string documentId = cursor.GetString(0);
                // With no colon, LastIndexOf gives -1 and the whole id is kept; "image:42" becomes
                // "42".
                documentId = documentId.Substring(documentId.LastIndexOf(":") + 1);
                // The first cursor is closed here because the variable is reused, and finally
                // closes only the second.
                cursor.Close();

                cursor = MainApplication.Context.ContentResolver.Query(MediaStore.Images.Media.ExternalContentUri, projection, "_id = ? ", new[] {documentId}, null);
                cursor.MoveToFirst();

                path = cursor.GetString(cursor.GetColumnIndex(MediaStore.Images.Media.InterfaceConsts.Data));
            }
            catch
            {
                // Any exception, such as an empty result or a missing column, returns the link's
                // own text instead of a path.
                return uri.ToString();
            }
            finally
            {
                if (cursor != null)
                    cursor.Close();
            }

            return path;
        }

        /// <summary>
        /// Overwrites any file at path; the bitmap is disposed after writing, so callers must not
        /// use it afterwards.
        /// </summary>
        internal static Task SaveImageAsync(Bitmap bitmap, string path)
        {
            return Task.Run(async () =>
                                {
                                    using (var stream = new FileStream(path, FileMode.Create))
                                    {
                                        // This check ignores case: ".PNG" saves as PNG, and
                                        // anything else as JPEG at quality 60.
                                        var format = path.ToLowerInvariant().EndsWith(".png")
                                                        ? Bitmap.CompressFormat.Png
                                                        : Bitmap.CompressFormat.Jpeg;
                                        await bitmap.CompressAsync(format, 60, stream);
                                        bitmap.Dispose();
                                        bitmap = null;
                                        GC.Collect();
                                    }
                                });
        }

        /// <summary>
        /// Reads only the image header: with InJustDecodeBounds set, decoding fills OutWidth and
        /// OutHeight without allocating pixels. Web links and other prefixes are not read, so their
        /// sizes stay at the defaults.
        /// </summary>
        static async Task<BitmapFactory.Options> GetBitmapBoundOptionsAsync(string path)
        {
            var bitmapOptions = new BitmapFactory.Options
                                {
                                    InJustDecodeBounds = true
                                };

            var rect = new Rect(-1, -1, -1, -1);

            if (path.StartsWith("content://"))
            {
                using (InputStream stream = MainApplication.Context.ContentResolver.OpenInputStream(Android.Net.Uri.Parse(path)))
                    await BitmapFactory.DecodeStreamAsync(stream, rect, bitmapOptions);
            }
            else if (path.StartsWith("/") || path.StartsWith("file://"))
            {
                await BitmapFactory.DecodeFileAsync(path, bitmapOptions);
            }

            // Cleared so the same options object can decode real pixels in the caller.
            bitmapOptions.InJustDecodeBounds = false;

            return bitmapOptions;
        }

        /// <summary>
        /// Applies EXIF orientations 2 to 8, where 2, 4, 5 and 7 also mirror. Orientation 1 or any
        /// unknown value returns the input as is. Otherwise the input is disposed and a new bitmap
        /// is returned. A content link names no file for the EXIF reader, so its image is returned
        /// as is, as web images are.
        /// </summary>
        static Bitmap RotateIfRequired(string path, Bitmap bitmap)
        {
            if (path.StartsWith("content://"))
                return bitmap;

            int rotation;
            // A missing orientation tag reads as Normal, which the default case returns unchanged.
            using (var exif = new ExifInterface(path))
                rotation = exif.GetAttributeInt(ExifInterface.TagOrientation, (int)Android.Media.Orientation.Normal);

            var matrix = new Matrix();
            // Each mirrored case rotates first and then flips horizontally with PostScale.
            switch (rotation)
            {
                case 2:
                    matrix.SetScale(-1, 1);
                    break;
                case 3:
                    matrix.SetRotate(180);
                    break;
                case 4:
                    matrix.SetRotate(180);
                    matrix.PostScale(-1, 1);
                    break;
                case 5:
                    matrix.SetRotate(90);
                    matrix.PostScale(-1, 1);
                    break;
                case 6:
                    matrix.SetRotate(90);
                    break;
                case 7:
                    matrix.SetRotate(-90);
                    matrix.PostScale(-1, 1);
                    break;
                case 8:
                    matrix.SetRotate(-90);
                    break;
                default:
                    return bitmap;
            }
            // CreateBitmap sizes the result from the transformed bounds, so quarter turns swap
            // width and height: a 4000 by 3000 image with orientation 6 becomes 3000 by 4000.
            var rotated = Bitmap.CreateBitmap(bitmap, 0, 0, bitmap.Width, bitmap.Height, matrix, true);
            bitmap.Dispose();
            bitmap = null;
            GC.Collect();

            return rotated;
        }
    }
}
