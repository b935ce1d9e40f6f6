using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace Velretra.VelretraGIF.UI.Converters
{
    /// <summary>
    /// An icon path under /Resources, as the view models name it, to the image. WPF draws no SVG, so
    /// each icon ships as a PNG of the same name.
    /// </summary>
    [ValueConversion(typeof(string), typeof(BitmapImage))]
    public sealed class IconPathConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is string path ? new BitmapImage(new Uri("pack://application:,,," + Path.ChangeExtension(path, ".png"))) : null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
