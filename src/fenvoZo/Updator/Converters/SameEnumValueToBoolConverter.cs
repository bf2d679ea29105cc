/*
 * Lets a two-way bool control bind to an enum property. Convert returns true when the bound value
 * and the parameter have the same ToString text.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace fenvoZo.Updator.Converters
{
    public class SameEnumValueToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null value or a null parameter gives false. Otherwise a string parameter such as
            // Simple matches the enum value Simple through its text.
            if (value == null)
            {
                return false;
            }
            else
            {
                if (parameter == null)
                {
                    return false;
                }
                else
                {
                    var v = value.ToString() == parameter.ToString();
                    return v;
                }
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Returns the parameter only when the control turns true. Binding.DoNothing on false
            // leaves the source unchanged, so clearing one option does not overwrite the value
            // another option set.
            return value != null && value.Equals(true) ? parameter : Binding.DoNothing;
        }
    }
}
