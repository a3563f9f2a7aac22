/*
 * Holds one store asset's catalog data, ownership flags and prices, and works out the price to
 * show from Euro amounts plus optional per-currency JSON maps. The static Currency, shared by
 * every asset, selects which map entry PriceRegular and PriceSale read. isOnSale and Price are
 * then built on top of those two getters.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace NortaRio.Data
{
    public class Asset : BindableBase
    {
        public String Name { get; set; }
        public String Title { get; set; }
        public String Description { get; set; }
        public String ShortDescription { get; set; }
        
        /// <summary>
        /// Uses the sale price whenever it is above zero, else the regular one; for example a sale
        /// entry of 0 in the selected currency gives the regular price.
        /// </summary>
        public float Price => isOnSale ? PriceSale : PriceRegular;
        /// <summary>
        /// Exact float comparison, so this is true only when the chosen price is exactly zero.
        /// </summary>
        public bool IsFree => Price == 0;
        public float PriceRegular
        {
            get
            {
                // Starts from the Euro value, which stays the result when Currency is null or
                // "EUR", or when the lookup below fails.
                var priceReg = PriceRegularEuro;
                if (Currency != null && !Currency.Equals("EUR"))
                {

                    try
                    {
                        // Parses the JSON text on every read and takes the entry keyed by the
                        // currency code; e.g. Currency "USD" with {"USD":6} gives 6.
                        priceReg = JObject.Parse(RegularCurrencyPrices)[Currency].Value<float>();
                    }
                    catch (Exception e)
                    {
                        Utils.Warning("Preferred Currency unset; fallback to EUR;");
                        Utils.Warning(e.ToString());
                    }
                }
                return priceReg;
            }
        }
        public float PriceSale
        {
            get
            {
                // Same lookup as PriceRegular, but over SaleCurrencyPrices and the Euro sale
                // price.
                var priceSale = PriceSaleEuro;
                if (Currency != null && !Currency.Equals("EUR"))
                {

                    try
                    {
                        priceSale = JObject.Parse(SaleCurrencyPrices)[Currency].Value<float>();
                    }
                    catch (Exception e)
                    {
                        Utils.Warning("Preferred Currency unset; fallback to EUR;");
                        Utils.Warning(e.ToString());
                    }
                }
                return priceSale;
            }
        }
        public float PriceRegularEuro { get; set; }
        public float PriceSaleEuro { get; set; }
        public string RegularCurrencyPrices { get; set; }
        public string SaleCurrencyPrices { get; set; }

        /// <summary>
        /// Decided from the sale price in the selected currency, so a currency whose sale entry is
        /// 0 counts as not on sale.
        /// </summary>
        public bool isOnSale => PriceSale > 0;
        public Int64 Id { get; set; }
        public Int64 ParentId { get; set; }
        public Int64 OriId { get; set; }
        public String Image { get; set; }
        public String Video { get; set; }
        public List<String> Images { get; set; }
        public String Filename { get; set; }
        public String Url { get; set; }
        public HashSet<Catag> Categories { get; set; }
        public HashSet<Catag> Tags { get; set; }
        public bool IsOwned { get; set; }
        public bool IsLocal { get; set; }
        public bool IsPosed { get; set; }
        public bool IsRigged { get; set; }
        public bool IsAnimated { get; set; }
        public Int64 UploadTime { get; set; }
        public Int64 PurchaseTime { get; set; }
        public int Popularity { get; set; }

        public bool IsLocked { get; set; }
        public bool NeedUpdate { get; set; }
        public bool IsBundle { get; set; }
        public bool IsBundleChild { get; set; }

        public Int64[] BundleIds { get; set; }

        public bool allowQuantityDiscount { get; set; }

        /// <summary>
        /// Static, so setting it changes the computed prices of every Asset at once; null means
        /// Euro.
        /// </summary>
        public static String Currency { get; set; } = null;
        public static List<float[]> Discount { get; set; } = new List<float[]>();
    }
}
