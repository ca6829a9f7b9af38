using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TalmeVio.Excel.UserInterface.Wpf.Convertors
{
    /// <summary>
    /// Converts between the model's GDI+ images (System.Drawing) and the image sources WPF draws: as a binding
    /// converter, and through the static helpers for a PNG stream or a WPF bitmap.
    /// </summary>
    public class Imagesource : IValueConverter
    {
        /// <summary>
        /// A System.Drawing image becomes a frozen BitmapImage; anything else, null included, gives null.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var image = value as Image;
            if (image == null)
                return null;
            var ms = new MemoryStream();
            image.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            return Convert(ms);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ConvertImageSource(value as BitmapSource);
        }

        /// <summary>
        /// Reads an encoded image (PNG, JPEG…) from the stream, from its start.
        /// </summary>
        public static BitmapImage Convert(Stream stream)
        {
            stream.Position = 0;
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// A WPF bitmap as a System.Drawing bitmap; null gives null.
        /// </summary>
        public static Image ConvertImageSource(BitmapSource source)
        {
            if (source == null)
                return null;
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));
            var ms = new MemoryStream();
            encoder.Save(ms);
            ms.Position = 0;
            return new Bitmap(ms);
        }
    }
}
