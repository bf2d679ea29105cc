/*
 * Shows an element only while a bound enum value matches the converter parameter, comparing both
 * by their ToString text, so one view can show a separate panel per step or mode.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace fenvoZo.Updator.Converters
{
    public class SameEnumValueToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null value or parameter collapses the element, so it takes no layout space.
            if (value == null)
            {
                return Visibility.Collapsed;
            }
            else
            {
                if (parameter == null)
                {
                    return Visibility.Collapsed;
                }
                else
                {
                    var r = value.ToString() == parameter.ToString();
                    return r ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Matches the bool converter: the parameter is returned only for true. A Visibility
            // value never equals true, so that case yields Binding.DoNothing.
            return value != null && value.Equals(true) ? parameter : Binding.DoNothing;
        }
    }
}
