/*
 * WPF binding converters that turn numbers and lists of Asset objects into what the UI shows:
 * shifted numbers, command enabled states and labels, price strings, discount visibility and state
 * icons. The list converters sort each Asset by its IsOwned and IsLocal flags. The price
 * converters share one rule: they count the assets whose allowQuantityDiscount is set and look up
 * a discount factor for that count in Asset.Discount. Prices are formatted with {0:C} in a culture
 * chosen from the static Asset.Currency, so changing that code changes every price string on its
 * next conversion. Every ConvertBack here throws NotSupportedException except AddConverter's,
 * which subtracts the parameter again.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Controls;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using NortaRio.Data;
using System.Collections.ObjectModel;

using System.Windows;
using System.Windows.Markup;

namespace NortaRio.Converters
{
    /// <summary>
    /// Shifts a bound number by a constant offset given as ConverterParameter, and ConvertBack
    /// undoes the shift, so a two-way binding round-trips: value 4 with parameter "1" shows 5, and
    /// an edited 5 is written back as 4.
    /// </summary>
    class AddConverter : IValueConverter
    {
        private HashSet<Type> _numericTypes = new HashSet<Type>
        {
            typeof(decimal),
            typeof(byte),
            typeof(sbyte),
            typeof(short),
            typeof(ushort),
            typeof(int),
            typeof(uint),
            typeof(long),
            typeof(ulong),
            typeof(float),
            typeof(double),
        };

        /// <summary>
        /// Adds the numeric parameter to the value, writing and parsing both with the invariant
        /// culture. If either fails to parse, the value is returned unchanged.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double a = 0;
            double b = 0;
            
            // A null parameter throws here, because ToString is called before parsing.
            if(double.TryParse(System.Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out a)
                && double.TryParse(parameter.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out b))
            {
                // The result is always a double, whatever the source type: int 3 with parameter
                // "0.5" gives 3.5.
                return a + b;
            }

            return value;
        }

        public object ConvertBack(object value,Type targetType, object parameter, CultureInfo culture)
        {
            double a = 0;
            double b = 0;

            // Parsing works as in Convert, including the throw on a null parameter. A parsed value
            // has the offset subtracted, so 5 with "1" gives 4, and unparsable input is passed
            // back unchanged.
            if (double.TryParse(System.Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out a)
                && double.TryParse(parameter.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out b))
            {
                return a - b;
            }

            return value;
        }

        private bool isNumericType(Type type)
        {
            return _numericTypes.Contains(type);
        }

    }

    /// <summary>
    /// Decides whether the command named by ConverterParameter ("DownloadAndImport", "DownloadOnly"
    /// or "Import") is enabled for a selected list of Asset items. Any other name yields false.
    /// </summary>
    class AssetListToCommandBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            int onlineAndOwned = 0;
            int onlineAndNotOwned = 0;
            int offline = 0;

            string cmd_name = "";

            // A null value or parameter leaves every command disabled.
            if(value != null && parameter != null)
            {
                var items = value as IList;

                cmd_name = parameter as string;

                // Any bundle in the selection, locked or not, disables DownloadAndImport before
                // any counting. DownloadOnly is still decided by the counts below.
                if (items.Cast<Asset>().Any(a => a.IsBundle) && cmd_name == "DownloadAndImport")
                {
                    return false;
                }

                foreach (Asset a in items.Cast<Asset>())
                {
                    // Locked assets are skipped entirely. A selection of only locked assets
                    // therefore leaves every counter at zero and every command disabled.
                    if (!a.IsLocked)
                    {
                        if (a.IsOwned && a.IsLocal)
                        {
                            onlineAndOwned++;
                        }
                        else if (a.IsOwned && !a.IsLocal)
                        {
                            onlineAndNotOwned++;
                        }
                        else if (!a.IsOwned)
                        {
                            offline++;
                        }

                        // Once both an owned local asset and an owned non-local asset have been
                        // seen, the download commands are enabled without scanning the rest.
                        if (onlineAndOwned > 0 && onlineAndNotOwned > 0)
                        {
                            if (cmd_name == "DownloadAndImport" || cmd_name == "DownloadOnly")
                            {
                                return true;
                            }
                        }
                    }
                }

            }

            // Import needs at least one owned local asset and no owned non-local ones. Assets that
            // are not owned do not block it, so two owned local assets plus one unowned asset
            // enable Import.
            if (cmd_name == "Import" && onlineAndOwned > 0 && onlineAndNotOwned == 0)
            {
                return true;
            }

            // Together with the early return in the loop, a download command is enabled exactly
            // when some unlocked asset is owned but not local. For DownloadAndImport, no asset may
            // also be a bundle.
            if (onlineAndOwned == 0 && onlineAndNotOwned > 0)
            {
                if (cmd_name == "DownloadAndImport" || cmd_name == "DownloadOnly")
                {
                    return true;
                }
            }

            return false;
        }


        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Totals the prices of a list of Asset items as a currency string. With parameter
    /// "visible_if_on_sale" it instead returns Visible when sale prices or quantity discounts
    /// change that total.
    /// </summary>
    class AssetListToPriceSumConverter : IValueConverter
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

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // In visibility mode, totals less than one cent apart count as equal. A null or
            // non-Asset value is treated as an empty list, so 0 is compared with 0 and the result
            // is Collapsed.
            if (parameter != null && !string.IsNullOrWhiteSpace(parameter.ToString()) && parameter.ToString().Equals("visible_if_on_sale"))
            {
                IEnumerable<Asset> assets = value as IEnumerable<Asset> ?? Enumerable.Empty<Asset>();
                float sumP = assets.Sum(i => i.PriceRegular);
                float sumS = calcQuantityDiscountAndSalePrice(assets);

                if (Math.Abs(sumP - sumS) < 0.01)
                {
                    return Visibility.Collapsed;
                }
                else
                {
                    return Visibility.Visible;
                }
            }
            else
            {
                float result = 0;

                // In text mode, "regular" sums PriceRegular and "sale_and_quantity_discount"
                // applies sale prices and the quantity tier. Any other parameter, or an empty
                // list, formats 0.
                if (value != null
                    && value is IEnumerable<object>
                    && !string.IsNullOrWhiteSpace(parameter.ToString()))
                {
                    var items = value as IEnumerable<Asset>;
                    if (items.Count() > 0)
                    {
                        if (parameter.ToString().Equals("regular"))
                        {
                            result = items.Sum(i => i.PriceRegular);
                        }
                        else if (parameter.ToString().Equals("sale_and_quantity_discount"))
                        {
                            result = calcQuantityDiscountAndSalePrice(items);
                        }
                    }
                }

                CultureInfo c = null;

                // The currency code only selects the symbol and number format, and EUR and any
                // unknown code fall back to de-DE. For example, 12.5 under USD becomes "$12.50".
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

                return String.Format(c, "{0:C}", result);
            }
        }

        /// <summary>
        /// Totals the list, using each asset's sale price when it is positive and its regular price
        /// otherwise. The quantity-discount factor is applied only to the part that comes from
        /// assets with allowQuantityDiscount set.
        /// </summary>
        private float calcQuantityDiscountAndSalePrice(IEnumerable<Asset> items)
        {
            float result1 = 0.0f;
            float result2 = 0.0f;
            int numQDiscountAssets = 0;

            // determine total price for quantity discount.
            foreach (Asset a in items)
            {
                float p = a.PriceSale > 0 ? a.PriceSale : a.PriceRegular;

                if (a.allowQuantityDiscount)
                {
                    result2 += p; // quantity discount!
                    ++numQDiscountAssets;
                }
                else
                {
                    result1 += p;
                }
            }

            // find qty. discount factor.
            float qDiscountFactor = 1.0f;
            // Asset.Discount is read as pairs of [minimum count, factor], and the first pair in
            // enumeration order whose minimum is reached wins, so the order of that table decides
            // the tier. Example: A has sale price 8, B has regular price 20 and no sale price,
            // both are eligible, and C costs 5 and is not eligible. With the table
            // {3,0.8},{2,0.9}, a count of 2 skips the first pair and gets factor 0.9, giving 5 +
            // 28 × 0.9 = 30.2.
            foreach (float[] d in Asset.Discount)
            {
                if (numQDiscountAssets >= d[0])
                {
                    qDiscountFactor = d[1];
                    break;
                }
            }

            return (result1 + result2 * qDiscountFactor);
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Multi-binding converter in which values[0] is the asset and values[1], if present, is the
    /// cart. It shows the asset's Price reduced by the cart's quantity tier, formatted in the
    /// Asset.Currency culture. A null or non-Asset values[0] formats 0.
    /// </summary>
    class AssetToDiscountPriceStringConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            float result = 0.0f;

            Asset asset = values[0] as Asset;

            ObservableCollection<Asset> allCartAssets = values.Count() > 1 ? values[1] as ObservableCollection<Asset> : null;

            if(asset != null)
            {
                result = asset.Price;
            }

            if (asset != null && asset.allowQuantityDiscount && allCartAssets != null)
            {
                // count total number of assets that are allowed to get quantity dicount.
                int count = 0;
                // Eligible assets are counted across the whole cart, so one item's price changes
                // as others are added or removed. The asset itself is counted only if it is in the
                // cart.
                foreach (Asset a in allCartAssets)
                {
                    if (a.allowQuantityDiscount)
                        count++;
                }

                // find discount for number of assets.
                float d = 1.0f;
                foreach (float[] pair in Asset.Discount)
                {
                    if (count >= pair[0])
                    {
                        d = pair[1];
                        break;
                    }
                }

                // Example: Price 10 with three eligible cart assets and a matching factor of 0.8
                // gives 8, shown under EUR as "8,00 €".
                result *= d;
            }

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

            return String.Format(c, "{0:C}", result);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Shows the discount badge when the asset is on sale. It also shows it when the asset allows
    /// quantity discount and the cart's eligible count reaches a tier whose factor is below 1; in
    /// all other cases, including a null asset, it returns Collapsed.
    /// </summary>
    class AssetToDiscountVisibilityConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            Visibility result = Visibility.Collapsed;

            Asset asset = values[0] as Asset;

            ObservableCollection<Asset> allCartAssets = values.Count() > 1 ? values[1] as ObservableCollection<Asset> : null;

            if (asset != null)
            {
                if (asset.isOnSale)
                {
                    result = Visibility.Visible;
                }
                else 
                if (asset.allowQuantityDiscount && allCartAssets != null)
                {
                    // count total number of assets that are allowed to get quantity dicount.
                    int count = 0;
                    foreach (Asset a in allCartAssets)
                    {
                        if (a.allowQuantityDiscount)
                            count++;
                    }
                                        
                    // find discount for number of assets.
                    float d = 1.0f;
                    foreach (float[] pair in Asset.Discount)
                    {
                        if (count >= pair[0])
                        {
                            d = pair[1];
                            break;
                        }
                    }

                    // A factor of exactly 1, or a count below every tier, leaves the badge
                    // collapsed.
                    if (d < 1.0f)
                    {
                        result = Visibility.Visible;
                    }
                }
                
            }

            return result; ;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Picks the action-button label for a selection and returns the first label whose condition is
    /// met during the scan, so item order matters. Unlike the enabling converter, it counts locked
    /// assets too. Example: [not owned, owned local] returns the add-to-cart label at the first
    /// item, while [owned local, owned not local] returns the download-and-import label at the
    /// second.
    /// </summary>
    class AssetListToCommandLabelConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            int onlineAndOwned = 0;
            int onlineAndNotOwned = 0;
            int  offline = 0;

            if (value != null)
            {
                
                foreach (Asset a in (value as IList).Cast<Asset>())
                {
                    if (a.IsOwned && a.IsLocal)
                    {
                        onlineAndOwned++;
                    }
                    else if (a.IsOwned && !a.IsLocal)
                    {
                        onlineAndNotOwned++;
                    }
                    else if (!a.IsOwned)
                    {
                        offline++;
                    }

                    if (onlineAndOwned > 0 && onlineAndNotOwned > 0)
                    {
                        return Languages.Strings.DownloadAndImportAssetButton;
                    }

                    if (offline > 0)
                    {
                        return Languages.Strings.AddMultipleToCartButton;
                    }
                }

            }

            // These checks run only after a full scan with no early return. Only owned local
            // assets give the Import label, only owned non-local assets give the Download label,
            // and an empty or null selection gives an empty string.
            if (onlineAndOwned > 0 && onlineAndNotOwned == 0)
            {
                return Languages.Strings.ImportSelectionButton;
            }

            if (onlineAndOwned == 0 && onlineAndNotOwned > 0)
            {
                return Languages.Strings.DownloadAssetButton;
            }

            return "";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Picks a state icon for values[0]: the on-disk image for an owned local asset and the cloud
    /// image for an owned non-local one.
    /// </summary>
    class AssetToStateIconConverter : IMultiValueConverter
    {
        public object Convert(object[] value, Type targetType, object parameter, CultureInfo culture)
        {
            // The exact-type test rejects subclasses of Asset as well as null.
            if (value != null
                && value[0] != null
                && value[0].GetType() == typeof(Asset))
            {
                Asset a = value[0] as Asset;

                if (a.IsOwned)
                {
                    if (a.IsLocal)
                    {
                        return Utils.getImageSourceFromResource("RPM_State_OnDisk.png");
                    }
                    else
                    {
                        return Utils.getImageSourceFromResource("RPM_State_InCloud.png");
                    }
                }
                else
                {
                    if (value[1] != null && value[1] is IEnumerable<Asset>)
                    {
                        (value[1] as IEnumerable<Asset>).Contains(a);

                        // Assets that are not owned get no icon here; Binding.DoNothing leaves the
                        // target's current value in place.
                        return Binding.DoNothing;
                    }
                }
            }
            return Binding.DoNothing;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
