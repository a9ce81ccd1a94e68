using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PelraRel
{
    public static class ImageHelper
    {
        /// <summary>
        /// The app icon as a WPF image source; null when the app has no icon.
        /// </summary>
        public static ImageSource ToBitmapSource(System.Drawing.Image image)
        {
            if (image == null) return null;

            using (var stream = new MemoryStream())
            {
                image.Save(stream, ImageFormat.Png);
                stream.Position = 0;

                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }
        }
    }
}
