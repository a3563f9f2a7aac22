/*
 * Checks rules of the shared utilities and types: password encryption round trips, version checks
 * driven by stored settings, currency-based asset prices, request paths built from tokens, and
 * token validity. The ShopTest base gives each test a fresh settings folder, so values set here
 * stay within that test.
 */
using NortaRio;
using NortaRio.Data;
using System;
using Xunit;

namespace TelvoNex.Tests
{
    public class RuleTests : ShopTest
    {
        [Fact]
        public void Passwords_DecryptToWhatWasEncrypted()
        {
            Assert.Equal("anna-pass", Utils.Decrypt(Utils.Encrypt("anna-pass")));
            Assert.Null(Utils.Decrypt(null));
        }

        [Fact]
        public void Version_IsScrappedBelowTheMinimumOrPastTheExpiry_AndOldWhenANewerOneIsAnnounced()
        {
            // The baseline is not scrapped: the minimum equals this build's code and the expiry is
            // a day ahead. Each later step changes one setting.
            Settings.Set("min_version", (long)Config.VERSION_CODE);
            Settings.Set("expiry_date", DateTime.UtcNow.AddDays(1).ToString("o"));
            Assert.False(Utils.IsScrappedVersion());

            Settings.Set("min_version", (long)Config.VERSION_CODE + 1);
            Assert.True(Utils.IsScrappedVersion());

            Settings.Set("min_version", (long)Config.VERSION_CODE);
            Settings.Set("expiry_date", DateTime.UtcNow.AddDays(-1).ToString("o"));
            Assert.True(Utils.IsScrappedVersion());

            // version_code is a setting separate from min_version; announcing build code + 1 makes
            // this build no longer current.
            Settings.Set("version_code", (long)Config.VERSION_CODE + 1);
            Assert.False(Utils.IsCurrentVersion());
        }

        [Fact]
        public void AssetPrices_FollowTheCurrency_AndFallBackToEuro()
        {
            Asset asset = new Asset { PriceRegularEuro = 20, PriceSaleEuro = -1, RegularCurrencyPrices = "{\"USD\": 22}", SaleCurrencyPrices = "{}" };
            try
            {
                Asset.Currency = "USD";
                Assert.Equal(22f, asset.Price);
                Assert.False(asset.isOnSale);
                Asset.Currency = "GBP";
                // GBP has no entry in the regular price map, so the euro price is used. Setting a
                // sale price of 15 then takes precedence.
                Assert.Equal(20f, asset.Price);
                asset.PriceSaleEuro = 15;
                Assert.Equal(15f, asset.Price);
            }
            finally
            {
                // Currency is static, so it is reset even when an assertion fails.
                Asset.Currency = null;
            }
        }

        [Fact]
        public void Params_CarryTheTokenOrAnon()
        {
            Params p = new Params(new AccessToken("abcd", 3600)) { ["a"] = "1", ["b"] = "2" };
            Assert.Equal("/abcd?a=1&b=2", p.Get());
            Assert.Equal("/anon", new Params(new AccessToken("abc", 3600)).Get());
            Assert.Equal("/anon", new Params().Get());
        }

        [Fact]
        public void AccessToken_ExpiresTwentySecondsEarly()
        {
            Assert.True(new AccessToken("abcd", 3600).isValid());
            // A 20-second lifetime already counts as expired, and a null token is invalid whatever
            // its lifetime.
            Assert.False(new AccessToken("abcd", 20).isValid());
            Assert.False(new AccessToken(null, 3600).isValid());
        }
    }
}
