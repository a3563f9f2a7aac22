/*
 * Returns the last element of a bound sequence of reference-type items, or null when the sequence
 * is empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace NortaRio.Converters
{
    class IEnumerableToLastItemConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Sequences of value types, such as List<int>, do not match IEnumerable<object>. They,
            // like non-sequences, leave the target unchanged.
            if (value != null && value is IEnumerable<object>)
            {
                return (value as IEnumerable<object>).LastOrDefault();
            }

            return Binding.DoNothing;
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
