using Newtonsoft.Json.Linq;
using NortaRio;
using ShopServer;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

// Settings and the provider's HTTP client are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelvoNex.Tests
{
    /// <summary>
    /// Each test gets a fresh plug-in folder, through the custom path the user can pick, and a shop
    /// stand-in of its own with the data it ships.
    /// </summary>
    public abstract class ShopTest : IDisposable
    {
        protected readonly Shop Shop;

        protected readonly DownloadManager Downloads = new DownloadManager();

        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "telvonex-test-" + Guid.NewGuid().ToString("N"));

        protected ShopTest()
        {
            Utils.CustomPluginPath = m_folder;
            Directory.CreateDirectory(Utils.DefaultDataPath);
            Settings.Reload();
            Shop = new Shop(JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "shop.json"))), FreePort());
            Shop.Start();
            Settings.Set("url", Shop.Url);
            Settings.Save();
        }

        public void Dispose()
        {
            Shop.Stop();
            Utils.HasCustomPluginPath = false;
            Directory.Delete(m_folder, true);
        }

        protected static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// A provider as ApplicationManager.Init makes it.
        /// </summary>
        protected WooCommerceProvider NewProvider()
        {
            return new WooCommerceProvider(Settings.GetString("url") + "wp-json/" + Settings.GetString("api") + "/", Downloads);
        }

        /// <summary>
        /// Signs in and stores the pair as ApplicationManager.LoginAsync does, then loads the
        /// library as ApplicationManager.Show does.
        /// </summary>
        protected async Task<WooCommerceProvider> SyncedAs(string username, string password)
        {
            WooCommerceProvider wc = NewProvider();
            Assert.True(await wc.LoginAsync(username, password));
            Settings.Set("username", username);
            Settings.Set("password", Utils.Encrypt(password));
            Settings.Save();
            Assert.True(await wc.UpdateDataAsync(false, false, true));
            return wc;
        }
    }
}
