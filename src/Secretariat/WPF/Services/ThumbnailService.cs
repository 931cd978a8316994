/*
 * Reports whether a file extension can be thumbnailed and renders thumbnails that fill the target
 * on a thread-pool task the caller awaits. Neither stream is closed here.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Secretariat.Core.Services;

namespace Secretariat.WPF.Services
{
    /// <summary>
    /// Decodes with WPF imaging, scales to fill the target size, crops the overflow evenly and
    /// writes a PNG.
    /// </summary>
    public class ThumbnailService : IThumbnailService
    {
        private static readonly string[] Extensions = { ".bmp", ".gif", ".ico", ".jpeg", ".jpg", ".png", ".tif", ".tiff" };

        public bool CanCreateThumbnail(string extension)
        {
            // The extension needs its leading dot, as in the list, and case is ignored, so ".JPG"
            // matches.
            return Extensions.Contains(extension, StringComparer.OrdinalIgnoreCase);
        }

        public Task CreateThumbnail(Stream inputStream, Stream outputStream, int width, int height)
        {
            return Task.Run(() =>
            {
                var source = BitmapFrame.Create(inputStream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                // The larger ratio makes both sides cover the target: 400x200 into 100x100 gives
                // scale 0.5, a 200x100 image.
                var scale = Math.Max((double)width / source.PixelWidth, (double)height / source.PixelHeight);
                var scaled = new TransformedBitmap(source, new ScaleTransform(scale, scale));
                // Continuing that example, x = (200 - 100) / 2 = 50 and y = 0, so the crop keeps
                // columns 50 to 149.
                var x = Math.Max(0, (scaled.PixelWidth - width) / 2);
                var y = Math.Max(0, (scaled.PixelHeight - height) / 2);
                var cropped = new CroppedBitmap(scaled, new Int32Rect(x, y,
                    Math.Min(width, scaled.PixelWidth - x), Math.Min(height, scaled.PixelHeight - y)));
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(cropped));
                encoder.Save(outputStream);
            });
        }
    }
}
