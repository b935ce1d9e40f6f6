/*
 * Converts a bool to one of two configurable Visibility values for WPF bindings, Visible for true
 * and Collapsed for false by default, and maps those values back to bool.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Velretra.VelretraGIF.UI.Converters
{
    [ValueConversion(typeof (bool), typeof (Visibility))]
    public sealed class BoolToVisibilityConverter : IValueConverter
    {
        public Visibility TrueValue { get; set; }
        public Visibility FalseValue { get; set; }

        public BoolToVisibilityConverter()
        {
            TrueValue = Visibility.Visible;
            FalseValue = Visibility.Collapsed;
        }

        public object Convert(
            object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any non-bool input, including null, yields null rather than a Visibility.
            if (!(value is bool))
                return null;
            return ((bool) value) ? TrueValue : FalseValue;
        }

        public object ConvertBack(
            object value, Type targetType, object parameter, CultureInfo culture)
        {
            // TrueValue is checked first, so if both properties are set equal, that value converts
            // back to true.
            if (object.Equals(value, TrueValue))
                return true;
            if (object.Equals(value, FalseValue))
                return false;
            return null;
        }
    }
}
