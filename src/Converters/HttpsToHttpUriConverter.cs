/*
 * Turns a bound Uri or string into a Uri whose https scheme is replaced by http. A null value
 * leaves the target unchanged.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace NortaRio.Converters
{
    class HttpsToHttpUriConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if(value != null)
            {
                string stringUri = "";
                if(value is Uri)
                {
                    stringUri = (value as Uri).ToString();
                }
                else if(value is string)
                {
                    stringUri = value as string;
                }

                // Only the scheme is replaced. Any other value type gives an empty string and throws.
                return new Uri(stringUri.StartsWith("https") ? "http" + stringUri.Substring(5) : stringUri); ;
            }

            return Binding.DoNothing;
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
