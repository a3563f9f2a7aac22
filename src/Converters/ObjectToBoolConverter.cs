/*
 * Maps a bound value to true when it is non-null and false when it is null. A ConverterParameter
 * of "invert", in any letter case, reverses this.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace NortaRio.Converters
{
    class ObjectToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // result holds the answer for a non-null value, and a null value returns its negation.
            bool result = true;

            if (parameter != null
                && "invert".Equals(parameter.ToString(), StringComparison.InvariantCultureIgnoreCase))
            {
                result = false;
            }

            if (value != null)
            {
                return result;
            }

            return !result;
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
