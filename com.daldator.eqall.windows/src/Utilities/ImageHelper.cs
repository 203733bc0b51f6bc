using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using log4net;

namespace com.daldator.eqall.windows.Utilities
{
    /// <summary>
    /// Loads contact pictures and writes the small copies kept in the contacts cache.
    /// </summary>
    public static class ImageHelper
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ImageHelper));

        private const string DefaultAvatarUri = "pack://application:,,,/eQall;component/Resources/ecall_main.ico";

        /// <summary>
        /// A blank path, a missing file or an unreadable picture gives the default image, and
        /// isDefaultAvatar tells which one was returned. The file is read at once, so it is not
        /// kept locked and can be replaced later.
        /// </summary>
        public static ImageSource LoadContactAvatar(string path, out bool isDefaultAvatar)
        {
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                try
                {
                    var image = new BitmapImage();
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.UriSource = new Uri(path, UriKind.Absolute);
                    image.EndInit();
                    image.Freeze();
                    isDefaultAvatar = false;
                    return image;
                }
                catch (Exception e)
                {
                    LOG.Warn("Failed to load avatar " + path + ": " + e.Message);
                }
            }
            isDefaultAvatar = true;
            return BitmapFrame.Create(new Uri(DefaultAvatarUri));
        }

        /// <summary>
        /// Scales the picture to width by height and saves it in the format of the target's
        /// extension (PNG when it has no known one).
        /// </summary>
        public static void SaveThumbnail(string sourcePath, string targetPath, int width, int height)
        {
            var source = new BitmapImage();
            source.BeginInit();
            source.CacheOption = BitmapCacheOption.OnLoad;
            source.UriSource = new Uri(sourcePath, UriKind.Absolute);
            source.EndInit();

            var thumbnail = new TransformedBitmap(source,
                new ScaleTransform((double)width / source.PixelWidth, (double)height / source.PixelHeight));

            BitmapEncoder encoder;
            switch (Path.GetExtension(targetPath).ToLowerInvariant())
            {
                case ".jpg":
                case ".jpeg":
                    encoder = new JpegBitmapEncoder();
                    break;
                case ".bmp":
                    encoder = new BmpBitmapEncoder();
                    break;
                case ".gif":
                    encoder = new GifBitmapEncoder();
                    break;
                default:
                    encoder = new PngBitmapEncoder();
                    break;
            }
            encoder.Frames.Add(BitmapFrame.Create(thumbnail));
            using (FileStream stream = File.Create(targetPath))
            {
                encoder.Save(stream);
            }
        }
    }
}
