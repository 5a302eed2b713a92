/*
 * Flips a boolean for WPF bindings. Convert unboxes the value as bool, so a null or non-bool input
 * throws. ConvertBack always throws, so the converter only fits one-way bindings.
 */
using System;
using System.Windows.Data;

namespace StingrayDeviceConfigGui.Utils
{
    [ValueConversion(typeof(bool), typeof(bool))]
    public class NegateConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
