/*
 * Shows the target when the bound value is non-null and collapses it when the value is null. A
 * ConverterParameter of "invert", in any letter case, swaps the two states.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace NortaRio.Converters
{
    class ObjectToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Visibility result = Visibility.Visible;
            Visibility alternative = Visibility.Collapsed;

            if(parameter != null
                && "invert".Equals(parameter.ToString(), StringComparison.InvariantCultureIgnoreCase))
            {
                // The states are swapped rather than negated, so Collapsed, not Hidden, stays the
                // hidden state in both modes.
                Visibility b = alternative;
                alternative = result;
                result = b;
            }

            if(value != null)
            {
                return result;
            }

            return alternative;
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
