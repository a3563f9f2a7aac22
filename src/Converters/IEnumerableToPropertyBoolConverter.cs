/*
 * Reduces a bound sequence to one bool. It reads the property named by ConverterParameter on each
 * item through reflection, converts it with Convert.ToBoolean and compares it to ComparisonValue.
 * ComparisonType picks All, Any or None, and InvertComparison flips the outcome. As a
 * MarkupExtension, it can be declared inline in XAML with these properties set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace NortaRio.Converters
{
    public class IEnumerableToPropertyBoolConverter : MarkupExtension, IValueConverter
    {
        public BoolComparisonType ComparisonType { get; set; } = BoolComparisonType.All;

        public bool ComparisonValue { get; set; } = true;

        public bool InvertComparison { get; set; }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value != null
                && value is IEnumerable<object>
                && !string.IsNullOrWhiteSpace(parameter.ToString()))
            {
                var items = value as IEnumerable<object>;
                // An empty sequence leaves the target unchanged, rather than reporting true for
                // All.
                if (items.Count() > 0)
                {
                    Type type = items.First().GetType().GetProperty(parameter.ToString()).GetType();
                    // Example: with parameter "IsOwned", items whose values are false and true,
                    // and ComparisonValue true, Any gives true, All gives false and None gives
                    // false. InvertComparison flips each of these.
                    switch (ComparisonType)
                    {
                        case BoolComparisonType.None:
                            return InvertComparison ^ !items.Any(i => (ComparisonValue == System.Convert.ToBoolean(i.GetType().GetProperty(parameter.ToString()).GetValue(i))));
                        case BoolComparisonType.All:
                            return InvertComparison ^ items.All(i => (ComparisonValue == System.Convert.ToBoolean(i.GetType().GetProperty(parameter.ToString()).GetValue(i))));
                        case BoolComparisonType.Any:
                            return InvertComparison ^ items.Any(i => (ComparisonValue == System.Convert.ToBoolean(i.GetType().GetProperty(parameter.ToString()).GetValue(i))));
                        default:
                            break;
                    }
                }
            }

            return Binding.DoNothing;
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Returns the instance itself, so each inline XAML use acts as its own configured
        /// converter.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
    }
}
