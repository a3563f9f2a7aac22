/*
 * Builds a BitmapImage from the first URL in a bound string list, decoded at DecodePixelWidth, for
 * use as an image source. An empty list or a blank first entry gives null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Cache;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media.Imaging;

namespace NortaRio.Converters
{
    class ImageStringListToImageSourceConverter : MarkupExtension, IValueConverter
    {
        public int DecodePixelWidth
        {
            get; set;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null && value is IEnumerable<string>)
            {
                IEnumerable<string> stringList = value as IEnumerable<string>;
                string first = stringList.FirstOrDefault();
                if(string.IsNullOrWhiteSpace(first))
                {
                    return null;
                }

                // The entry must be an absolute URI; a relative path makes the Uri constructor
                // throw.
                Uri url = new Uri(first);

                BitmapImage bitmap = new BitmapImage();
                // Properties take effect only between BeginInit and EndInit. OnLoad reads the
                // whole image into memory when it loads, and Revalidate asks the server whether a
                // cached copy is still current.
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriCachePolicy = new RequestCachePolicy(RequestCacheLevel.Revalidate);
                bitmap.UriSource = url;
                // With the default of 0, the image is decoded at its natural width.
                bitmap.DecodePixelWidth = DecodePixelWidth;
                bitmap.EndInit();

                return bitmap;
            }

            return null;
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
    }
}
