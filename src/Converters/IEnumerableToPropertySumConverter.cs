/*
 * Sums, as doubles, the property named by ConverterParameter across a bound sequence, reading each
 * item's value through reflection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace NortaRio.Converters
{
    class IEnumerableToPropertySumConverter : IValueConverter
    {
        private HashSet<Type> _summableTypes = new HashSet<Type>
        {
            typeof(decimal?),
            typeof(decimal),
            typeof(double?),
            typeof(double),
            typeof(float?),
            typeof(float),
            typeof(int?),
            typeof(int),
            typeof(long?),
            typeof(long),
        };

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value != null
                && value is IEnumerable<object>
                && !string.IsNullOrWhiteSpace(parameter.ToString()))
            {
                var items = value as IEnumerable<object>;
                if (items.Count() > 0)
                {
                    Type type = items.First().GetType().GetProperty(parameter.ToString()).GetType();

                    return items.Sum(i => System.Convert.ToDouble(i.GetType().GetProperty(parameter.ToString()).GetValue(i)));
                }
            }
            return 0;
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
