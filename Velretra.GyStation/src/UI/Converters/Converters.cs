/*
 * Value converters for WPF bindings: bool to GridLength, bool to Visibility, a System.Drawing icon
 * to a WPF image, MovieResolution to and from a display string, and a file path to a loaded
 * bitmap. Each converter is independent and holds no state beyond its configurable properties.
 * Unexpected input is handled per converter, by returning null or DependencyProperty.UnsetValue or
 * by throwing an ArgumentException, as noted on each.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Velretra.Base.Setting;

namespace Velretra.GyStation.UI.Converters
{
    /// <summary>
    /// bool値とGridLengthの変換処理を行う
    /// </summary>
    public class BoolToGridLengthConverter : IValueConverter
    {
        /// <summary>
        /// 表示するGridLength
        /// </summary>
        public GridLength Length { get; set; }
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // True yields the configured Length, false a zero pixel length that collapses the row
            // or column; the value is cast directly, so it must be a bool.
            return ((bool) value ? Length : new GridLength(0));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    [ValueConversion(typeof(bool), typeof(Visibility))]
    public sealed class BoolToVisibilityConverter : IValueConverter
    {
        public Visibility TrueValue { get; set; }     // bool値がtrue  の時に返す値
        public Visibility FalseValue { get; set; }    // bool値がfalse の時に返す値

        public BoolToVisibilityConverter()
        {
            // 初期値を設定
            this.TrueValue = Visibility.Visible;
            this.FalseValue = Visibility.Collapsed;
        }

        #region Convert/ConvertBack

        public object Convert(object value, 
            Type targetType, 
            object parameter, 
            CultureInfo culture)
        {
            // Non-bool input, including null, yields null rather than either Visibility.
            if (!(value is bool)) { return null; }

            return ((bool) value) ? this.TrueValue : this.FalseValue;
        }


        public object ConvertBack(object value, 
            Type targetType, 
            object parameter, 
            CultureInfo culture)
        {
            // Maps back by equality with the two configured values; if both are set to the same
            // Visibility the first check wins and true is returned, and any other value yields
            // null.
            if (object.Equals(value, this.TrueValue )) { return true; }
            if (object.Equals(value, this.FalseValue)) { return false; }
            return null;
        }

        #endregion
    }

    internal class IconToImageSourceConverter : IValueConverter
    {
        private static class NativeMethods
        {
            [DllImport("gdi32.dll", SetLastError = true)]
            internal static extern bool DeleteObject(IntPtr hObject);
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return null;
            }

            // Null converts to no image, but any other non-Icon value throws instead of being
            // ignored.
            if (!(value is System.Drawing.Icon))
            {
                throw new ArgumentException("Unsupported value type");
            }

            return ToImageSource((System.Drawing.Icon)value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        private static ImageSource ToImageSource(System.Drawing.Icon icon)
        {
            var bitmap = icon.ToBitmap();
            // GetHbitmap creates a separate GDI bitmap handle, so the managed Bitmap can be
            // disposed here while the handle is still used below.
            var handle = bitmap.GetHbitmap();
            bitmap.Dispose();

            var imageSource =
                Imaging.CreateBitmapSourceFromHBitmap(
                    handle,
                    IntPtr.Zero,
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());

            // The GDI handle must be freed with DeleteObject; a failed delete throws a
            // Win32Exception, which picks up the last error recorded because the import sets
            // SetLastError.
            if (!NativeMethods.DeleteObject(handle))
            {
                throw new System.ComponentModel.Win32Exception();
            }

            return imageSource;
        }
    }

    /// <summary>
    /// MovieResolution <-> string へ変換する
    /// </summary>
    [ValueConversion(typeof(MovieResolution), typeof(string))]
    public sealed class MovieResolutionToStringConverter : IValueConverter
    {
        public object Convert(
            object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is MovieResolution))
            {
                // unset in validation if no valid value is retrieved
                return DependencyProperty.UnsetValue;
            }

            var movieResolution = (MovieResolution) value;
            // Joins width and height with a spaced x, e.g. width 1920 and height 1080 become "1920
            // x 1080".
            return string.Format("{0} x {1}", movieResolution.Width, movieResolution.Height);
        }

        public object ConvertBack(
            object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A non-string value becomes null through the as cast before reaching Parse.
            MovieResolution movieResolution = MovieResolution.Parse(value as string);

            // Otherwise Convert failed && unset in validation
            return movieResolution ?? DependencyProperty.UnsetValue;
        }
    }

    [ValueConversion(typeof(string), typeof(BitmapImage))]
    public sealed class SafeImageSourceConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null, non-string and empty values yield no image without touching the file system.
            if (!(value is string path) || String.IsNullOrEmpty(path)) { return null; }

            try
            {
                if (!System.IO.File.Exists(path)) { return null; }

                var imageSource = new BitmapImage();
                imageSource.BeginInit();
                // The path must be absolute; a relative path throws here and ends as a null result
                // through the catch below.
                imageSource.UriSource = new Uri(path, UriKind.Absolute);
                // OnLoad reads the whole image into memory during EndInit, so the file is not kept
                // open afterward; Freeze then makes the bitmap immutable and usable from other
                // threads.
                imageSource.CacheOption = BitmapCacheOption.OnLoad;
                imageSource.EndInit();
                imageSource.Freeze();

                return imageSource;
            }
            catch (Exception)
            {
                // ignored
            }

            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();
    }
}
