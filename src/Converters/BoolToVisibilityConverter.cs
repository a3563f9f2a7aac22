/*
 * Converts a bound boolean to Visible or Collapsed. A ConverterParameter of "invert", in any
 * letter case, swaps the mapping.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace NortaRio.Converters
{
    class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Visibility result = Visibility.Visible;
            Visibility alternative = Visibility.Collapsed;

            if (parameter != null
                && "invert".Equals(parameter.ToString(), StringComparison.InvariantCultureIgnoreCase))
            {
                Visibility b = alternative;
                alternative = result;
                result = b;
            }

            if (value != null)
            {
                // Unboxing accepts only a bool, so other types fall back to Convert.ToBoolean. The
                // string "true" or a nonzero number therefore also gives the first state, while
                // null or anything that cannot be converted gives the alternative.
                try
                {
                    if((bool)value)
                    {
                        return result;
                    }
                }
                catch (Exception)
                {
                    try
                    {
                        if(System.Convert.ToBoolean(value))
                        {
                            return result;
                        }
                    }
                    catch (Exception)
                    {
                        // Fail silently
                    }
                }
            }

            return alternative;
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
