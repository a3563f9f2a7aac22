using NortaRio.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace NortaRio
{
    /// <summary>
    /// Downloads the installer and the assets, and merges downloaded assets into the scene.
    /// </summary>
    public class DownloadManager
    {
        private static readonly HttpClient s_http = new HttpClient();

        private WooCommerceProvider m_wc;

        private readonly List<Task<bool>> m_downloads = new List<Task<bool>>();

        private int m_downloadingCount;

        /// <summary>
        /// The downloads still running.
        /// </summary>
        public int DownloadingCount => m_downloadingCount;

        public void SetWooCommerceProvider(WooCommerceProvider wc)
        {
            m_wc = wc;
        }

        /// <summary>
        /// Forgets the downloads that have ended.
        /// </summary>
        public void Clear()
        {
            lock (m_downloads)
            {
                m_downloads.RemoveAll(t => t.IsCompleted);
            }
        }

        /// <summary>
        /// Downloads url to path in the background; onCompleted runs once the file is complete.
        /// Returns the started download, true when it succeeded, or null when it could not start.
        /// </summary>
        public Task<bool> DownloadFile(string url, string path, bool withSession, Action onCompleted)
        {
            if (url == null || path == null)
            {
                return null;
            }
            return Start(DownloadFileAsync(url, path, withSession, onCompleted));
        }

        /// <summary>
        /// Downloads an owned asset into its folder (a bundle's assets into theirs), unpacks it and,
        /// with autoImport, merges it into the scene. Returns null for an asset that can't be downloaded.
        /// </summary>
        public Task<bool> DownloadAsset(Asset asset, bool autoImport, Action onCompleted)
        {
            if (!asset.IsOwned || asset.Url == null)
            {
                return null;
            }
            Settings.AddDownload(asset.Id);
            Settings.Save();
            return Start(DownloadAssetAsync(asset, new AssetDownloadInfo() { AutoImport = autoImport }, onCompleted));
        }

        /// <summary>
        /// Merges the asset's 3ds Max scene file into the open scene.
        /// </summary>
        public bool ImportAsset(Asset asset)
        {
            string file = Directory.GetFiles(Path.GetDirectoryName(Utils.AssetFilePath(asset)), "*.max", SearchOption.AllDirectories).FirstOrDefault();
            if (file == null)
            {
                Utils.Error("no scene file to import for asset " + asset.Id);
                return false;
            }
            ApplicationManager.RunMaxScript(_3dsmax_plugin.MaxScripts.MergeMaxFile(file));
            return true;
        }

        private Task<bool> Start(Task<bool> download)
        {
            lock (m_downloads)
            {
                m_downloads.Add(download);
            }
            return download;
        }

        private async Task<bool> DownloadFileAsync(string url, string path, bool withSession, Action onCompleted)
        {
            Interlocked.Increment(ref m_downloadingCount);
            bool ok = await Transfer(url, path, withSession);
            // The count drops before onCompleted runs, so that it sees this download as ended.
            Interlocked.Decrement(ref m_downloadingCount);
            if (ok)
            {
                onCompleted?.Invoke();
            }
            return ok;
        }

        private async Task<bool> DownloadAssetAsync(Asset asset, AssetDownloadInfo info, Action onCompleted)
        {
            string file = Utils.AssetFilePath(asset);
            string folder = Path.GetDirectoryName(file);
            string download = folder + ".download";
            bool ok = await DownloadFileAsync(asset.Url, download, true, null);
            if (ok)
            {
                try
                {
                    Store(download, file);
                    if (asset.BundleIds != null)
                    {
                        // A bundle's archive holds the file of each asset that it holds, as
                        // UpdateBundles names it; each goes into that asset's own folder.
                        foreach (Asset held in m_wc.Assets.Where(a => asset.BundleIds.Contains(a.ParentId)).ToList())
                        {
                            string name = Utils.GuessFilename(held);
                            Store(Path.Combine(folder, name), Utils.AssetFilePath(held, name));
                        }
                    }
                    await m_wc.IncrementDownloadCounter(asset);
                    asset.IsLocal = true;
                    asset.NeedUpdate = false;
                }
                catch (Exception e)
                {
                    ok = false;
                    Utils.Error("unable to store asset " + asset.Id + ": " + e.Message);
                }
            }
            Settings.RemoveDownload(asset.Id);
            Settings.Save();
            if (ok)
            {
                onCompleted?.Invoke();
                if (info.AutoImport)
                {
                    ImportAsset(asset);
                }
            }
            return ok;
        }

        /// <summary>
        /// Moves a downloaded file into its asset's folder and unpacks it there. It takes the place
        /// of the asset's older file and what was unpacked from it.
        /// </summary>
        private static void Store(string download, string file)
        {
            string folder = Path.GetDirectoryName(file);
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            Directory.CreateDirectory(folder);
            File.Move(download, file);
            if (file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                ZipFile.ExtractToDirectory(file, folder);
            }
        }

        /// <summary>
        /// Writes under a temporary name and moves the file into place only once it is complete.
        /// Without a shop session, the shop answers only what anyone may have.
        /// </summary>
        private async Task<bool> Transfer(string url, string path, bool withSession)
        {
            string part = path + ".part";
            try
            {
                HttpClient client = (withSession ? await m_wc.StartSession(null) : null) ?? s_http;
                using (Stream response = await client.GetStreamAsync(url))
                {
                    using (FileStream outStream = new FileStream(part, FileMode.Create))
                    {
                        await response.CopyToAsync(outStream);
                    }
                }
                File.Delete(path);
                File.Move(part, path);
                return true;
            }
            catch (Exception e)
            {
                Utils.Error("download of " + url + " failed: " + e.Message);
                try
                {
                    File.Delete(part);
                }
                catch (Exception)
                {
                }
                return false;
            }
        }
    }
}
