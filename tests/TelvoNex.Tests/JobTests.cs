/*
 * Drives the plug-in's settings, WooCommerceProvider and Downloads against the local shop that
 * ShopTest provides, then checks both the plug-in's own state and what the shop recorded, through
 * its Cart and DownloadCount. Tests that need the library start from SyncedAs, which signs in as
 * anna; the others use a fresh provider from NewProvider. Settings, the shop and the data folder
 * are shared inside a test, so the order of steps matters: sign in before asking for owned assets,
 * download before checking disk, stop the shop before reading the cache.
 */
using NortaRio;
using NortaRio.Data;
using System;
using System.Globalization;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace TelvoNex.Tests
{
    public class JobTests : ShopTest
    {
        /// <summary>
        /// Single throws when the id is missing or appears twice, so each lookup also asserts that
        /// the asset list holds that id exactly once.
        /// </summary>
        private static Asset Find(WooCommerceProvider wc, long id)
        {
            return wc.Assets.Single(a => a.Id == id);
        }

        [Fact]
        public void Settings_DefaultsOnFirstLoad_AndValuesSurviveSaveAndReload()
        {
            Assert.Equal("rpm/v1", Settings.GetString("api"));
            Assert.Equal(240, Settings.GetLong("cat_id_posed"));
            Assert.Equal(Utils.DefaultDataPath, Settings.GetString("data_path"));
            // Only reads come before this check, so loading the settings alone must have written
            // the file.
            Assert.True(File.Exists(Utils.DefaultSettingsPath));

            Settings.Set("auto_update", true);
            Settings.SetCart(new Collection<Asset> { new Asset { Id = 5 }, new Asset { Id = 7 } });
            Settings.AddDownload(3);
            // The same id is added twice, yet GetDownloads gives it once (606), so repeated
            // downloads of one asset collapse.
            Settings.AddDownload(3);
            Settings.AddMessage("welcome");
            Settings.Save();
            // Saving before Reload means the asserts below only pass if each value comes through
            // the saved file.
            Settings.Reload();

            Assert.True(Settings.GetBool("auto_update"));
            // SetCart takes assets but GetCart gives back their ids, in the order they were set.
            Assert.Equal(new long[] { 5, 7 }, Settings.GetCart());
            Assert.Equal(new long[] { 3 }, Settings.GetDownloads());
            Assert.Contains("welcome", Settings.GetClosedMessages());
        }

        [Fact]
        public async Task SignIn_StoresTheUsersDetails()
        {
            Assert.True(await NewProvider().LoginAsync("anna", "anna-pass"));

            Assert.Equal("Anna", Settings.GetString("first_name"));
            Assert.Equal("anna@shop.example", Settings.GetString("email"));
            Assert.Equal("USD", Settings.GetString("currency"));
        }

        [Fact]
        public async Task SignIn_Fails_ForAWrongPasswordOrNoUserName()
        {
            // An encrypted password is stored first so the two failures can be told apart: a
            // missing user name fails before anything is cleared (627), while the shop's 403 for a
            // wrong password clears the stored password (630).
            Settings.Set("password", Utils.Encrypt("anna-pass"));
            WooCommerceProvider wc = NewProvider();

            Assert.False(await wc.LoginAsync(null, "anna-pass"));
            Assert.NotNull(Settings.GetString("password"));

            Assert.False(await wc.LoginAsync("anna", "wrong"));
            Assert.Null(Settings.GetString("password"));
        }

        [Fact]
        public async Task LibrarySync_BuildsAssets_AndTheCacheServesThemWithTheShopStopped()
        {
            WooCommerceProvider wc = await SyncedAs("anna", "anna-pass");

            // Variations in the posed, rigged or animated category only.
            Assert.Equal(new long[] { 1101, 1102, 1201, 1301, 1401, 1601, 1602, 1603, 1604, 1605, 1606, 1607, 1608, 1609 }, wc.Assets.Select(a => a.Id).OrderBy(id => id));
            Assert.True(Find(wc, 1101).IsOwned);
            Assert.True(Find(wc, 1101).IsRigged);
            Assert.Equal(22f, Find(wc, 1101).Price);
            Assert.True(Find(wc, 1401).IsOwned);
            Assert.True(Find(wc, 1401).IsAnimated);
            Assert.False(Find(wc, 1102).IsOwned);
            Assert.False(Find(wc, 1102).isOnSale);
            Assert.Equal(26.5f, Find(wc, 1201).Price);
            Assert.True(Find(wc, 1301).IsBundle);
            Assert.Equal(new[] { false, false, false, true }, new long[] { 1102, 1201, 1301, 1601 }.Select(id => Find(wc, id).allowQuantityDiscount));

            // The parents that a bundle holds, with each of their variations, are owned, and on disk in
            // their own folders, once the bundle is downloaded.
            Assert.False(Find(wc, 1201).IsOwned);
            // The shop's zip for a bundle also packs the file of each variation of the parents it
            // lists, so this single download is what makes 1201 and 1102 owned, bundle children
            // and local after UpdateAssets.
            Assert.True(await Downloads.DownloadAsset(Find(wc, 1301), false, null));
            wc.UpdateAssets();
            Assert.True(Find(wc, 1201).IsOwned);
            Assert.True(Find(wc, 1201).IsBundleChild);
            Assert.True(Find(wc, 1102).IsBundleChild);
            Assert.True(Find(wc, 1201).IsLocal);
            Assert.True(Find(wc, 1401).IsLocal);
            Assert.True(File.Exists(Utils.AssetFilePath(Find(wc, 1201), "sitting-woman-max.max")));
            // Bundle children come inside the bundle's zip and never through their own download
            // route, so the shop counts none for them.
            Assert.Equal(0, Shop.DownloadCount("anna", 1201));

            // Stopping the shop closes its listener, so the new provider can only succeed from the
            // cache, and it must give the same assets with the same ownership in the same order.
            Shop.Stop();
            WooCommerceProvider cached = NewProvider();
            Assert.True(await cached.UpdateDataAsync());
            Assert.Equal(wc.Assets.Select(a => a.Id + ":" + a.IsOwned), cached.Assets.Select(a => a.Id + ":" + a.IsOwned));
        }

        [Fact]
        public async Task Cart_GoesToTheShopInBatches_WithoutOwnedAssets()
        {
            WooCommerceProvider wc = await SyncedAs("anna", "anna-pass");
            long[] unowned = wc.Assets.Where(a => !a.IsOwned).Select(a => a.Id).ToArray();
            Assert.True(unowned.Length > 8);

            // Every asset is passed, owned ones included. The shop's "add" replaces the cart and
            // "addnext" appends to it, so the cart can only end up holding every unowned id if
            // each batch after the first appends.
            Assert.True(await wc.CheckoutCart(wc.Assets));

            Assert.Equal(unowned.OrderBy(id => id), Shop.Cart("anna").OrderBy(id => id));
            // The page is fetched without the session cookie, so the shop must find the user from
            // the token at the end of the URL; "unpaid" is the note that its checkout page adds.
            string page = await new HttpClient().GetStringAsync(await wc.GetCheckoutUrlAsync());
            Assert.Contains("Pose Pack 9", page);
            Assert.Contains("unpaid", page);
        }

        [Fact]
        public async Task DownloadCounter_CountsAtTheShop()
        {
            WooCommerceProvider wc = await SyncedAs("anna", "anna-pass");

            Assert.True(await wc.IncrementDownloadCounter(Find(wc, 1101)));

            // The shop counts under the id in the download route, checked here through OriId.
            Assert.Equal(1, Shop.DownloadCount("anna", Find(wc, 1101).OriId));
        }

        [Fact]
        public async Task AppInfo_StoresTheAnnouncedVersionAndThisVersionsExpiry()
        {
            Assert.True(await NewProvider().GetAppInfoAsync());

            Assert.Equal(10, Settings.GetInt("version_code"));
            Assert.Equal(9, Settings.GetInt("min_version"));
            Assert.Equal(new DateTime(2027, 12, 31), DateTime.Parse(Settings.GetString("expiry_date"), CultureInfo.InvariantCulture));
            // The shop builds this address from its own host and port plus the version code, so it
            // follows Shop.Url.
            Assert.Equal(Shop.Url + "files/TelvoNex_10.exe", Settings.GetString("download_url"));
            Assert.True(Utils.IsCurrentVersion());
        }

        [Fact]
        public async Task Messages_AreReadFromTheShop()
        {
            Assert.Equal(new[] { "welcome", "banner" }, (await NewProvider().GetMessageAsync()).Select(m => (string)m["id"]));
        }

        [Fact]
        public async Task DownloadFile_ArrivesComplete_AndRunsOnCompleted()
        {
            string path = Path.Combine(Settings.GetString("data_path"), "TelvoNex_10.exe");
            bool completed = false;

            Assert.True(await Downloads.DownloadFile(Shop.Url + "files/TelvoNex_10.exe", path, false, () => completed = true));

            Assert.True(completed);
            // For names that start with TelvoNex_, the shop answers with text that begins with
            // "TelvoNex" and its version name.
            Assert.StartsWith("TelvoNex 1.1.1", File.ReadAllText(path));
            // Neither the temporary .part file nor a running download may remain once the download
            // has completed.
            Assert.False(File.Exists(path + ".part"));
            Assert.Equal(0, Downloads.DownloadingCount);
        }

        [Fact]
        public async Task DownloadAsset_LandsInItsFolder_AndCountsAtTheShop()
        {
            WooCommerceProvider wc = await SyncedAs("anna", "anna-pass");
            Asset asset = Find(wc, 1101);
            bool completed = false;

            Assert.True(await Downloads.DownloadAsset(asset, false, () => completed = true));

            Assert.True(completed);
            Assert.True(File.Exists(Utils.AssetFilePath(asset)));
            // The shop puts the product's name plus ".max" inside the zip, so this path checks
            // that the zip was unpacked into the asset's folder.
            Assert.True(File.Exists(Utils.AssetFilePath(asset, "walking-man-max.max")));
            Assert.True(asset.IsLocal);
            Assert.Equal(1, Shop.DownloadCount("anna", asset.OriId));
            // A finished download leaves the settings' download list empty, as the failed one does
            // (755).
            Assert.Empty(Settings.GetDownloads());
        }

        [Fact]
        public async Task DownloadAsset_FromAnAddressThatDoesntAnswer_LeavesNothing()
        {
            WooCommerceProvider wc = await SyncedAs("anna", "anna-pass");
            Asset asset = Find(wc, 1101);
            // FreePort gives a port where nothing listens, so the request fails to connect.
            asset.Url = "http://127.0.0.1:" + FreePort() + "/files/1101";

            Assert.False(await Downloads.DownloadAsset(asset, false, null));

            Assert.False(Utils.AssetIsLocal(asset));
            Assert.False(asset.IsLocal);
            Assert.Empty(Settings.GetDownloads());
        }
    }
}
