/*
 * Formats a bound float as a currency string in the culture chosen from Asset.Currency, with EUR
 * and unknown codes using de-DE.
 */
using System;
using System.Globalization;
using System.Windows.Data;

using NortaRio.Data;

namespace NortaRio.Converters
{
    class FloatToPriceStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value must be a boxed float. A double, an int or null cannot be unboxed to float
            // and throws here.
            float f = (float)value;

            CultureInfo c = null;

            switch (Asset.Currency)
            {
                case "USD":
                    c = new CultureInfo("en-US");
                    break;

                case "GBP":
                    c = new CultureInfo("en-GB");
                    break;

                case "CHF":
                    c = new CultureInfo("de-CH");
                    break;

                case "EUR":
                default:
                    c = new CultureInfo("de-DE");
                    break;
            }

            return String.Format(c, "{0:C}", f);
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
