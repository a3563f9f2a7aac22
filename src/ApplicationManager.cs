/*
 * Acts as the process-wide entry point and façade for the plugin: a lazily created singleton owns
 * the download manager and the store provider that most static members delegate to. AssemblyMain
 * creates the application context, calls Init, then queues startup scripts. Init prepares the data
 * folders and builds the provider, so it has to run before any member that reaches the provider
 * through m_. Show drives the startup flow (app info, update check, data refresh, then splash,
 * login or main window). The ShowMessage_* methods build banner messages, and every change to the
 * message fields and ClosedMessages happens under a lock on m_instance.
 */
using ManagedServices;
using Newtonsoft.Json.Linq;
using NortaRio._3dsmax_plugin;
using NortaRio.Data;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;


namespace NortaRio
{
    public sealed class ApplicationManager
    {
        /// <summary>
        /// Set at the start of the first Init, before any folder work, so later or concurrent calls
        /// skip the whole setup even if that first run fails partway.
        /// </summary>
        private bool isInited;
        /// <summary>
        /// Store provider that serves assets, categories, login, cart and messages. It is null
        /// until Init builds it.
        /// </summary>
        private WooCommerceProvider wc;
        private DownloadManager dlm;
        /// <summary>
        /// Re-entry guard for Show: true while one Show is running, so a second call returns false
        /// at once instead of opening a second set of windows.
        /// </summary>
        private bool showMutex;

        /// <summary>
        /// Lazy&lt;T&gt; built with only a factory uses thread-safe, once-only creation by default,
        /// and the Lazy object is also the monitor that every lock in this class takes.
        /// </summary>
        private static readonly Lazy<ApplicationManager> m_instance = new Lazy<ApplicationManager>(() => { return new ApplicationManager(); });

        /// <summary>
        /// Each of these three fields holds the banner currently shown for its case, or null. The
        /// null check in each ShowMessage_* method stops duplicates, and the close handler clears
        /// the field so the banner can be built again.
        /// </summary>
        private Messages.LocalUpdateReadyEventMessage msgLocalUpdateReady;
        private Messages.EventMessage msgNewVersionInstalled;
        private Messages.EventMessage msgVersionExpiring;

        public static ApplicationManager sharedInstance => m_instance.Value;

        private static ApplicationManager m_ => m_instance.Value;

        /// <summary>
        /// Assets and Categories read through m_.wc, so they throw a NullReferenceException if read
        /// before Init has created the provider.
        /// </summary>
        public static ObservableCollection<Asset> Assets => m_.wc.Assets;

        public static Dictionary<long, Catag> Categories => m_.wc.Categories;

        public static DownloadManager MaxSceneDownloader => m_.dlm;

        public static bool IsPlugin { get; set; }

        /// <summary>
        /// Ids of banners that should stay hidden. Init loads them from Settings; closing a banner
        /// adds its id here, but only the custom "Never" reset also writes it back to Settings.
        /// </summary>
        static HashSet<string> ClosedMessages { get; set; }

        /// <summary>
        /// Host entry point: makes sure a WPF Application exists so that Application.Current and
        /// its Dispatcher are available to RunMaxScript and the window code.
        /// </summary>
        public static void AssemblyMain()
        {
            if (Application.Current == null)
            {
                new Application();
                if (Application.Current == null)
                {
                    Utils.Error("unable to create application context.");
                }
            }
            // Init must come before the scripts because RunMaxScript checks IsPlugin, which Init
            // sets. Without it, both scripts would be skipped without a sound.
            Init();
            // RunMaxScript only queues each script on the dispatcher, so these calls return before
            // either script runs; they are queued in this order.
            RunMaxScript(MaxScripts.MainMenu);
            RunMaxScript(MaxScripts.RemapTexPaths);
        }

        public static void AssemblyShutdown()
        {
        }

        /// <summary>
        /// Idempotent setup under the singleton lock. It tries three ways to get a usable data
        /// folder: the configured data_path, then data_path reset to the default, then a folder the
        /// user picks, asked again and again until a folder works or the user presses Cancel.
        /// </summary>
        public static void Init()
        {
            lock (m_instance)
            {
                if (!m_.isInited)
                {
                    m_.isInited = true;

                    // Only the final data_path directory decides success; DirectoryInfo.Exists is
                    // read right after CreateDirectory, so it reports whether the folder is there
                    // now.
                    bool createdData = false;
                    try
                    {
                        Directory.CreateDirectory(Utils.DefaultPath);
                        Directory.CreateDirectory(Utils.DefaultDataPath);
                        createdData = Directory.CreateDirectory(Settings.GetString("data_path")).Exists;
                    }
                    catch (Exception)
                    {
                        // Second try: overwrite data_path with the default and repeat the same
                        // three creations. Any exception here counts as failure and leads to the
                        // folder prompt.
                        try
                        {
                            // retry with default path
                            Settings.Set("data_path", Utils.DefaultDataPath);
                            Directory.CreateDirectory(Utils.DefaultPath);
                            Directory.CreateDirectory(Utils.DefaultDataPath);
                            createdData = Directory.CreateDirectory(Settings.GetString("data_path")).Exists;
                        }
                        catch (Exception)
                        {
                            createdData = false;
                        }
                    }

                    // If the user presses Cancel, createdData stays false and Init still carries
                    // on to build the provider, so later code runs without a data folder.
                    if (!createdData)
                    {
                        // retry with custom path
                        while (MessageBox.Show("The default data path could not be found. Please select a folder where TelvoNex should store data.", "TelvoNex", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                        {
                            try
                            {
                                // Any exception in this block is swallowed, and the loop simply
                                // asks the user again.
                                using (System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog())
                                {
                                    if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                                    {
                                        if (Directory.CreateDirectory(fbd.SelectedPath).Exists)
                                        {
                                            // Setting the custom path before the CreateDirectory
                                            // calls and Settings.Reload lets DefaultPath,
                                            // DefaultDataPath and the reloaded data_path resolve
                                            // under the chosen folder.
                                            Utils.CustomPluginPath = fbd.SelectedPath;
                                            Directory.CreateDirectory(Utils.DefaultPath);
                                            Directory.CreateDirectory(Utils.DefaultDataPath);
                                            Settings.Reload();
                                            createdData = Directory.CreateDirectory(Settings.GetString("data_path")).Exists;
                                        }
                                    }
                                }
                            }
                            catch (Exception) { }
                            if (createdData) break;
                        }
                    }

                    // The download manager and provider are created together and only once, and
                    // the provider gets the same download manager.
                    if (m_.dlm == null)
                    {
                        m_.dlm = new DownloadManager();
                        // The REST base URL is the url setting, then "wp-json/", then the api
                        // setting, then "/". With api set to A it ends in wp-json/A/, so url must
                        // already end with a slash.
                        m_.wc = new WooCommerceProvider(Settings.GetString("url") + "wp-json/" + Settings.GetString("api") + "/", m_.dlm);
                    }

                    // Every caller of Init is treated as the plugin host. This is what makes the
                    // close handler hide the main window instead of shutting the app down.
                    IsPlugin = true;
                    // ClosedMessages is null until this line runs, so the ShowMessage_* methods
                    // need Init to have run first.
                    ClosedMessages = Settings.GetClosedMessages();
                    Utils.Debug("");
                    Utils.Debug("");
                    Utils.Debug("Init..");
                }
            }
        }

        /// <summary>
        /// Checks if we have the necessary data to start the app.
        /// </summary>
        public static bool NeedLogin()
        {
            // An anonymous session always counts as needing login, even when a username and
            // password are stored.
            bool ret = false;
            if (
                Settings.GetBool("anonymous", false) == true
                || Settings.GetString("username") == null
                || Settings.GetString("password") == null
                )
            {
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// Credentials are saved only after the provider accepts them, and the password is
        /// encrypted before it goes into Settings. A failed login leaves the stored values as they
        /// were.
        /// </summary>
        public static async Task<bool> LoginAsync(string user, string pass)
        {
            bool ret = false;

            if (await m_.wc.LoginAsync(user, pass))
            {
                Settings.Set("username", user);
                Settings.Set("password", Utils.Encrypt(pass));
                Settings.Save();
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// Marks the session anonymous and clears the identity, credentials, lastupdate (set to 0)
        /// and cart, saves, then tells the provider and refreshes the main window's bindings if it
        /// exists.
        /// </summary>
        public static void Logout(bool deleteAllUserFiles = false)
        {
            Settings.Set("anonymous", true);
            Settings.Set("first_name", null);
            Settings.Set("last_name", null);
            Settings.Set("email", null);
            Settings.Set("currency", null);
            Settings.Set("username", null);
            Settings.Set("password", null);
            Settings.Set("lastupdate", 0L);
            Settings.SetCart(null);
            Settings.Save();
            m_.wc.Logout();
            if (MainWindow.IsReady) MainWindow.sharedInstance.RaiseAllPropertysChanged();
            // An optional hard reset that also deletes the provider's user library file and clears
            // the custom plugin path flag.
            if (deleteAllUserFiles)
            {
                File.Delete(m_.wc.UserLibraryPath);
                Utils.HasCustomPluginPath = false;
            }
        }

        /// <summary>
        /// Returns true when the installer for the current version_code is already on disk, or when
        /// DownloadFile returned a non-null result. The callback handed to DownloadFile prunes old
        /// installers and posts the update banner.
        /// </summary>
        public static bool DownloadInstaller()
        {
            bool ret = false;
            // The file name holds the version code: prefix, underscore, version_code, ".exe".
            // Version code 42 gives prefix_42.exe inside data_path.
            string path = System.IO.Path.Combine(Settings.GetString("data_path"), "TelvoNex_" + Settings.GetInt("version_code") + ".exe");
            if (!File.Exists(path))
            {
                ret = m_.dlm.DownloadFile(Settings.GetString("download_url"), path, false, () =>
                {
                    //clean up data folder - remove old exe files
                    DirectoryInfo dInfo = new DirectoryInfo(Settings.GetString("data_path"));
                    // The callback keeps only the installer with the highest version that parses
                    // as an integer. With prefix_41.exe and prefix_42.exe present, 42 is kept and
                    // 41 is deleted.
                    FileInfo[] installerFiles = dInfo.GetFiles("TelvoNex_*", SearchOption.TopDirectoryOnly);
                    int fileVersion = 0;
                    string keepFileName = null;
                    foreach (FileInfo file in installerFiles)
                    {
                        int tmpversion = 0;
                        // The version is the part of the name after the prefix, with the extension
                        // removed. Names whose suffix does not parse are never kept, and they are
                        // deleted along with the others once some file is kept.
                        if (Int32.TryParse(System.IO.Path.GetFileNameWithoutExtension(file.Name).Substring("TelvoNex_".Length), out tmpversion))
                        {
                            if (tmpversion > fileVersion)
                            {
                                fileVersion = tmpversion;
                                keepFileName = file.Name;
                            }
                        }
                    }
                    // Nothing is deleted when no file has a version above zero, because
                    // keepFileName then stays null.
                    if (keepFileName != null)
                    {
                        foreach (FileInfo file in installerFiles)
                        {
                            if (file.Name != keepFileName)
                            {
                                file.Delete();
                            }
                        }
                    }

                    // The banner is shown only if CurrentInstallerPath finds an installer after
                    // the cleanup.
                    if (Utils.CurrentInstallerPath() != null)
                    {
                        ShowMessage_LocalUpdateReady();
                    }

                    // The downloader is cleared only when no other download is still running.
                    if (m_.dlm.DownloadingCount == 0)
                    {
                        m_.dlm.Clear();
                    }
                }) != null;
            }
            else
            {
                // An installer already on disk counts as success without a new download.
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// Starts the installer that CurrentInstallerPath reports. If no path is returned, or
        /// Process.Start throws, it returns false and leaves the banners as they are.
        /// </summary>
        public static bool RunInstaller()
        {
            bool success = false;
            string filename = Utils.CurrentInstallerPath();
            if (filename != null)
            {
                try
                {
                    System.Diagnostics.Process.Start(filename);
                    success = true;
                }
                catch (System.Exception e)
                {
                    Utils.Error("Unable to run installer. " + e.ToString());
                    success = false;
                }
            }
            // On success, the "installed" banner replaces the update-ready and expiring banners,
            // and both fields are reset to null so those banners can be built again later.
            if (success)
            {
                ShowMessage_NewVersionInstalled();
                if (MainWindow.IsReady)
                {
                    if (MainWindow.sharedInstance.Messages != null)
                    {
                        if (m_.msgLocalUpdateReady != null)
                        {
                            MainWindow.sharedInstance.Messages.Remove(m_.msgLocalUpdateReady);
                            m_.msgLocalUpdateReady = null;
                        }
                        if (m_.msgVersionExpiring != null)
                        {
                            MainWindow.sharedInstance.Messages.Remove(m_.msgVersionExpiring);
                            m_.msgVersionExpiring = null;
                        }
                    }
                }
            }
            return success;
        }


        /// <summary>
        /// After app info loads, a version other than the current one starts the installer download
        /// at once. The download result is not part of the returned value, which reflects only the
        /// info request.
        /// </summary>
        public static async Task<bool> GetAppInfoAsync()
        {
            bool success = await m_.wc.GetAppInfoAsync();

            if (success)
            {
                if (!Utils.IsCurrentVersion())
                {
                    DownloadInstaller();
                }
            }
            return success;
        }

        public static async Task<bool> UpdateDataAsync(bool force = false, bool reloadCart = false, bool skipLibrary = false, bool forceUserLibrary = false)
        {
            bool ret = await m_.wc.UpdateDataAsync(force, skipLibrary, forceUserLibrary);

            // reloadCart goes through MainWindow.sharedInstance, so a caller should ask for it
            // only when the main window can be used.
            if (reloadCart)
            {
                MainWindow.sharedInstance.reloadCart();
            }
            return ret;
        }
        /// <summary>
        /// Asks the provider to refresh its assets, then reloads the main window cart so the cart
        /// follows the refreshed assets.
        /// </summary>
        public static void UpdateAssets()
        {
            m_.wc.UpdateAssets();
            MainWindow.sharedInstance.reloadCart();
        }

        public static void OpenUrlMyAccount()
        {
            Process.Start(Settings.GetString("url") + "my-account/");
        }

        public static void OpenUrlRegister()
        {
            Process.Start(Settings.GetString("url") + "my-account/");
        }


        public static void OpenDownloadManager()
        {
            Process.Start(Settings.GetString("url") + "manager/");
        }

        public static async Task<string> GetCartUrl()
        {
            return await m_.wc.GetCartUrlAsync();
        }

        public static async Task<string> GetCheckoutUrl()
        {
            return await m_.wc.GetCheckoutUrlAsync();
        }

        public static async Task<bool> CheckoutCart(IEnumerable<Asset> assets)
        {
            return await m_.wc.CheckoutCart(assets);
        }

        /// <summary>
        /// In plugin mode, closing is cancelled and the window is hidden so the same instance can
        /// be shown again. As a standalone app, closing shuts the app down.
        /// </summary>
        public static void Handle_MainWindow_Closing(MainWindow window, object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (IsPlugin)
            {
                e.Cancel = true;
                window.Hide();
            }
            else
            {
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Startup flow. A scrapped version gets only the update window. Anonymous users and users
        /// with stored credentials see the splash while data refreshes. Anyone else goes straight
        /// to login. It returns false when another Show is running, when the data folder cannot be
        /// created, or when the data refresh fails.
        /// </summary>
        public static async Task<bool> Show()
        {
            lock (m_instance)
            {
                // The flag is checked and set inside one lock, so two callers cannot both get past
                // this point.
                if (m_.showMutex)
                {
                    return false;
                }
                else
                {
                    m_.showMutex = true;
                }
            }

            try
            {
                // A failure here releases the guard by hand, because the try/finally that clears
                // it starts only after this check.
                if (!Directory.CreateDirectory(Settings.GetString("data_path")).Exists)
                {
                    throw new Exception("Unable to create data folder.");
                }
            }
            catch (Exception e)
            {
                lock (m_instance)
                {
                    m_.showMutex = false;
                }
                Utils.Error(e.ToString());
                Utils.Critical("");
                return false;
            }

            // The flag is cleared however Show ends, so a failed start doesn't keep the window from
            // opening later.
            try
            {
                SplashScreenWindow splashScreen = new SplashScreenWindow();
                UpdateWindow updateWindow = new UpdateWindow();

                // The app info is loaded before the version checks below, and its result is not
                // checked here.
                await GetAppInfoAsync();

                // When Application.Current exists, windows are created and shown through its
                // Dispatcher, because this code may resume after an await on another thread.
                // Without an application, the window calls are made directly.
                if (Utils.IsScrappedVersion())
                {

                    if (Application.Current == null)
                    {
                        updateWindow.Show();
                    }
                    else
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            updateWindow.Show();
                        });
                    }
                }
                else if (Settings.GetBool("anonymous") == true || !NeedLogin())
                {
                    // Anonymous users pass this branch as well. Their refresh runs, then NeedLogin
                    // is still true for them, so they reach the login window, which allows
                    // skipping.
                    if (Application.Current == null)
                    {
                        splashScreen.Show();
                    }
                    else
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            splashScreen.Show();
                        });
                    }

                    // Refresh with forceUserLibrary set and no cart reload. A false result means
                    // no data is available, and Show reports failure.
                    if (await UpdateDataAsync(false, false, false, true))
                    {
                        if (NeedLogin())
                        {
                            if (Application.Current == null)
                            {
                                splashScreen.Close();
                                new LoginWindow(SettingsTabs.Unspecified) { AllowSkipLogin = true }.Show();
                            }
                            else
                            {
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    splashScreen.Close();
                                    new LoginWindow(SettingsTabs.Unspecified) { AllowSkipLogin = true }.Show();
                                });
                            }
                        }
                        else
                        {
                            if (Application.Current == null)
                            {
                                MainWindow.sharedInstance.reloadCart();
                                MainWindow.sharedInstance.Show();
                                splashScreen.Close();
                                await UpdateCustomMessages();
                                ShowLocalMessages();
                            }
                            else
                            {
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    MainWindow.sharedInstance.reloadCart();
                                    MainWindow.sharedInstance.Show();
                                    splashScreen.Close();
                                    ShowLocalMessages();
                                });

                                // UpdateCustomMessages is awaited outside the Invoke call so that
                                // Show waits for it. The dispatcher call returns only after the
                                // main window is shown and the local banners are posted.
                                await UpdateCustomMessages();
                            }
                        }
                    }
                    else
                    {
                        // On failure the main window is still shown, together with the local
                        // banners, before the critical report.
                        MainWindow.sharedInstance.Show();
                        splashScreen.Close();
                        ShowLocalMessages();
                        Utils.Critical("UpdateDataAsync failed; Data folder and cache empty; No data to display;");
                        return false;
                    }
                }
                else
                {
                    // The user is neither anonymous nor holding stored credentials, so login comes
                    // first and no data refresh runs.
                    if (Application.Current == null)
                    {
                        new LoginWindow(SettingsTabs.Unspecified) { AllowSkipLogin = true }.Show();
                    }
                    else
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            new LoginWindow(SettingsTabs.Unspecified) { AllowSkipLogin = true }.Show();
                        });
                    }
                }

                return true;
            }
            finally
            {
                lock (m_instance)
                {
                    m_.showMutex = false;
                }
            }
        }

        public static async Task<bool> IncrementDownloadCounter(Asset asset)
        {
            return await m_.wc.IncrementDownloadCounter(asset);
        }

        public static async Task<bool> IncrementDownloadCounter(long id)
        {
            return await m_.wc.IncrementDownloadCounter(id);
        }


        /// <summary>
        /// Does nothing outside plugin mode. When it runs, the script goes through InvokeAsync on
        /// the UI dispatcher and the call returns at once. Script errors are logged and not passed
        /// to the caller.
        /// </summary>
        public static void RunMaxScript(string script)
        {
            if (IsPlugin)
            {
                if (Application.Current != null)
                {
                    Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        try
                        {
                            MaxscriptSDK.ExecuteMaxscriptCommand(script, MaxscriptSDK.ScriptSource.Dynamic);
                        }
                        catch (Exception e)
                        {
                            Utils.Error(e.ToString());
                        }
                    });
                }
                else
                {
                    Utils.Error("unable to run max script. application context missing.");
                }
            }
        }

        /// <summary>
        /// Adds the update-ready banner once, only while the main window is ready and the user has
        /// not closed it this session. Update calls RunInstaller under the same lock; Monitor locks
        /// are reentrant, so the nested lock inside RunInstaller's helpers does not block.
        /// </summary>
        public static void ShowMessage_LocalUpdateReady()
        {
            lock (m_instance)
            {
                if (m_.msgLocalUpdateReady == null && MainWindow.IsReady && !ClosedMessages.Contains("__internal_LocalUpdateReady"))
                {
                    m_.msgLocalUpdateReady = new Messages.LocalUpdateReadyEventMessage()
                    {
                        Id = "__internal_LocalUpdateReady",
                        Position = 100,
                        BackgroundColor = MainWindow.sharedInstance.Resources["MessageCriticalBackground"] as System.Windows.Media.SolidColorBrush,
                        Hideable = true,
                        Text = string.Format(Languages.Strings.MessageHubLocalUpdateText, Settings.GetString("version_name")),
                        LinkText = Languages.Strings.MessageHubLocalUpdateLink,
                        UpdateButtonText = Languages.Strings.MessageHubLocalUpdateButton
                    };
                    m_.msgLocalUpdateReady.LinkClicked += (s, e) =>
                    {
                        // Opens changelog_url, or falls back to the url setting plus a docs path
                        // when changelog_url is not set.
                        System.Diagnostics.Process.Start(Settings.GetString("changelog_url", Settings.GetString("url") + "blog/docs/telvonex/"));
                    };
                    m_.msgLocalUpdateReady.UpdateClicked += (s, e) =>
                    {
                        lock (m_instance)
                        {
                            RunInstaller();
                        }
                    };
                    m_.msgLocalUpdateReady.MessageClosed += (s, e) =>
                    {
                        lock (m_instance)
                        {
                            MainWindow.sharedInstance.Messages.Remove((s as Messages.Message));
                            // The id goes only into the in-memory set, so this banner stays hidden
                            // until the next Init reloads the list from Settings.
                            ClosedMessages.Add(m_.msgLocalUpdateReady.Id);
                            m_.msgLocalUpdateReady = null;
                        }
                    };
                    MainWindow.sharedInstance.AddMessage(m_.msgLocalUpdateReady);
                }
            }
        }

        /// <summary>
        /// This banner has no Id and is not checked against ClosedMessages, so it can come back
        /// whenever the field is null again.
        /// </summary>
        public static void ShowMessage_NewVersionInstalled()
        {
            lock (m_instance)
            {
                if (m_.msgNewVersionInstalled == null && MainWindow.IsReady)
                {
                    m_.msgNewVersionInstalled = new Messages.TextEventMessage()
                    {
                        Position = 110,
                        BackgroundColor = MainWindow.sharedInstance.Resources["MessageInfoBackground"] as System.Windows.Media.SolidColorBrush,
                        Hideable = true,
                        Text = Languages.Strings.MessageHubNewVersionInstalledText
                    };
                    m_.msgNewVersionInstalled.MessageClosed += (s, e) =>
                    {
                        lock (m_instance)
                        {
                            MainWindow.sharedInstance.Messages.Remove((s as Messages.Message));
                            m_.msgNewVersionInstalled = null;
                        }
                    };
                    MainWindow.sharedInstance.AddMessage(m_.msgNewVersionInstalled);
                }
            }
        }

        /// <summary>
        /// Builds the expiring banner from the expiry_date setting. An empty setting falls back to
        /// the current time, and a set one is parsed as a round-trip date in the invariant culture.
        /// </summary>
        public static void ShowMessage_VersionExpiring()
        {
            lock (m_instance)
            {
                if (m_.msgVersionExpiring == null && MainWindow.IsReady && !ClosedMessages.Contains("__internal_VersionExpiring"))
                {
                    string expDate = Settings.GetString("expiry_date", "");
                    DateTime dateTime = DateTime.Now;
                    if (expDate.Length > 0)
                    {
                        dateTime = DateTime.Parse(expDate, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind);
                    }
                    m_.msgVersionExpiring = new Messages.TextEventMessage()
                    {
                        Id = "__internal_VersionExpiring",
                        Position = 90,
                        BackgroundColor = MainWindow.sharedInstance.Resources["MessageCriticalBackground"] as System.Windows.Media.SolidColorBrush,
                        Hideable = true,
                        Text = string.Format(Languages.Strings.MessageHubVersionExpiringText, dateTime.ToString("dd MMM yyyy"))
                    };
                    m_.msgVersionExpiring.MessageClosed += (s, e) =>
                    {
                        lock (m_instance)
                        {
                            MainWindow.sharedInstance.Messages.Remove((s as Messages.Message));
                            ClosedMessages.Add(m_.msgVersionExpiring.Id);
                            m_.msgVersionExpiring = null;
                        }
                    };
                    MainWindow.sharedInstance.AddMessage(m_.msgVersionExpiring);
                }
            }
        }

        /// <summary>
        /// Local banners appear only when the running version is not the current one. Update-ready
        /// needs an installer on disk, and expiring needs a non-empty expiry_date.
        /// </summary>
        public static void ShowLocalMessages()
        {
            if (!Utils.IsCurrentVersion())
            {
                if (Utils.CurrentInstallerPath() != null)
                {
                    ShowMessage_LocalUpdateReady();
                }
                if (Settings.GetString("expiry_date", "").Length > 0)
                {
                    ShowMessage_VersionExpiring();
                }
            }
        }

        /// <summary>
        /// Turns one server message into a banner unless its id has been closed. Html messages load
        /// a page, and every other type becomes a text banner. It must run on the UI thread because
        /// it builds WPF objects.
        /// </summary>
        public static void ShowMessage_Custom(Messages.MessageData md) {
            lock (m_instance)
            {
                if (MainWindow.IsReady && !ClosedMessages.Contains(md.Id))
                {
                    // Every navigation inside the page is cancelled. Links ending in "#close" hide
                    // the banner, and http or https links with "#open" open in the default
                    // browser.
                    if (md.Type == Messages.MessageData.MessageType.Html)
                    {
                        Messages.AdsMessage msg = new Messages.AdsMessage()
                        {
                            Id = md.Id,
                            Position = md.Position,
                            Height = md.Height,
                            Url = md.Url,
                        };
                        msg.Loaded += (s, e) =>
                        {
                            (s as System.Windows.Controls.WebBrowser).Navigating += (sender, ev) =>
                            {
                                string url = ev.Uri.ToString();
                                if (url.Contains("#close"))
                                {
                                    // hide message
                                    lock (m_instance)
                                    {
                                        MainWindow.sharedInstance.Messages.Remove(msg);
                                        // A Start reset keeps the banner hidden until the next
                                        // Init. A Never reset also saves the id to Settings so it
                                        // stays hidden. Any other reset value only removes the
                                        // banner from view.
                                        switch (md.HidableReset)
                                        {
                                            case Messages.MessageData.HidableRestType.Start:
                                                ClosedMessages.Add(md.Id);
                                                break;
                                            case Messages.MessageData.HidableRestType.Never:
                                                ClosedMessages.Add(md.Id);
                                                Settings.AddMessage(md.Id);
                                                Settings.Save();
                                                break;
                                        }
                                    }
                                }
                                else if (url.Contains("#open")
                                    && (ev.Uri.Scheme == Uri.UriSchemeHttp || ev.Uri.Scheme == Uri.UriSchemeHttps))
                                {
                                    // Everything from the last "#open" on is cut off, so a link
                                    // ending in page#open opens page.
                                    url = url.Substring(0, url.LastIndexOf("#open"));
                                    System.Diagnostics.Process.Start(url);
                                }
                                // Cancelling every navigation, including the ones handled above,
                                // keeps the embedded page from moving away from its Url.
                                ev.Cancel = true;
                            };
                        };
                        MainWindow.sharedInstance.AddMessage(msg);
                    }
                    else
                    {

                        // Missing values fall back to a white background, empty text and black
                        // text and close-button colors, so BrushConverter always gets a string. A
                        // malformed color string still makes ConvertFrom throw.
                        md.Color = md.Color == null ? "#ffffff" : md.Color;
                        md.Text = md.Text == null ? "" : md.Text;
                        md.TextColor = md.TextColor == null ? "#000000" : md.TextColor;
                        md.HidableColor = md.HidableColor == null ? "#000000" : md.HidableColor;

                        Messages.TextEventMessage msg = new Messages.TextEventMessage()
                        {
                            Id = md.Id,
                            Position = md.Position,
                            Height = md.Height,
                            BackgroundColor = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFrom(md.Color),
                            Text = md.Text,
                            LinkText = md.UrlText,
                            TextColor = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFrom(md.TextColor),
                            Hideable = md.Hidable,
                            HideableColor = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFrom(md.HidableColor)
                        };

                        // Without Hidable, no close handler is attached, so closing the banner
                        // does not remove it.
                        if (md.Hidable)
                        {
                            msg.MessageClosed += (s, e) =>
                            {
                                lock (m_instance)
                                {
                                    MainWindow.sharedInstance.Messages.Remove((s as Messages.Message));
                                    switch (md.HidableReset)
                                    {
                                        case Messages.MessageData.HidableRestType.Start:
                                            ClosedMessages.Add(md.Id);
                                            break;
                                        case Messages.MessageData.HidableRestType.Never:
                                            ClosedMessages.Add(md.Id);
                                            Settings.AddMessage(md.Id);
                                            Settings.Save();
                                            break;
                                    }
                                }
                            };
                        }
                        // The link is wired only for an absolute http or https Url. Other schemes
                        // or relative URLs leave LinkClicked with no handler.
                        if (md.Url != null && Uri.TryCreate(md.Url, UriKind.Absolute, out Uri link)
                            && (link.Scheme == Uri.UriSchemeHttp || link.Scheme == Uri.UriSchemeHttps))
                        {
                            msg.LinkClicked += (s, e) =>
                            {
                                lock (m_instance)
                                {
                                    Process.Start(md.Url);
                                }
                            };
                        }
                        MainWindow.sharedInstance.AddMessage(msg);
                    }
                }
            }
        }

        /// <summary>
        /// Fetches the server's message list and shows each valid entry. It returns false if the
        /// fetch gave null or if any entry failed to parse.
        /// </summary>
        public static async Task<bool> UpdateCustomMessages() {
            JArray ja = await m_.wc.GetMessageAsync();
            if (ja == null)
            {
                return false;
            }
            Messages.MessageData md = null;
            foreach (JToken t in ja)
            {
                JObject msg = (JObject)t;
                try
                {
                    // Enum names are matched case-insensitively. A missing type becomes Invalid
                    // and the entry is skipped, and an unknown name throws and is caught below.
                    string tmp = msg.ContainsKey("type") ? msg["type"].Value<string>() : null;
                    Messages.MessageData.MessageType type = tmp == null ? Messages.MessageData.MessageType.Invalid
                        : (Messages.MessageData.MessageType)Enum.Parse(typeof(Messages.MessageData.MessageType), tmp, true);
                    tmp = msg.ContainsKey("hidable_reset") ? msg["hidable_reset"].Value<string>() : null;
                    // A missing hidable_reset defaults to Never, which means a closed banner is
                    // saved as hidden.
                    Messages.MessageData.HidableRestType hidableReset = tmp == null ? Messages.MessageData.HidableRestType.Never
                        : (Messages.MessageData.HidableRestType)Enum.Parse(typeof(Messages.MessageData.HidableRestType), tmp, true);
                    // Defaults for absent keys: Position 9999, Height 40 and Hidable true. Only a
                    // hidable value of exactly 1 counts as true, so 0 or 2 both mean not hidable.
                    md = new Messages.MessageData()
                    {
                        Id = msg.ContainsKey("id") ? msg["id"].Value<string>() : null,
                        Type = type,
                        Position = msg.ContainsKey("index") ? msg["index"].Value<int>() : 9999,
                        Height = msg.ContainsKey("height") ? msg["height"].Value<int>() : 40,
                        Color = msg.ContainsKey("color") ? msg["color"].Value<string>() : null,
                        Url = msg.ContainsKey("url") ? msg["url"].Value<string>() : null,
                        UrlText = msg.ContainsKey("urltext") ? msg["urltext"].Value<string>() : null,
                        Hidable = (msg.ContainsKey("hidable") ? msg["hidable"].Value<int>() : 1) == 1,
                        HidableReset = hidableReset,
                        HidableColor = msg.ContainsKey("hidablecolor") ? msg["hidablecolor"].Value<string>() : null,
                        Text = msg.ContainsKey("text") ? msg["text"].Value<string>() : null,
                        TextColor = msg.ContainsKey("textcolor") ? msg["textcolor"].Value<string>() : null
                    };
                }
                catch (Exception e)
                {
                    // Setting ja to null does not stop the foreach, which already holds the
                    // array's enumerator. Later entries are still shown, but the method will
                    // return false.
                    ja = null;
                    md = null;
                    Utils.Error("unable to read messages: " + e.ToString());
                }
                if (md != null && md.Type != Messages.MessageData.MessageType.Invalid)
                {
                    // Each entry is shown through Dispatcher.Invoke, which waits for it to finish,
                    // because this method may continue off the UI thread after the await.
                    if (Application.Current != null)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            ShowMessage_Custom(md);
                        });
                    }
                    else
                    {
                        ShowMessage_Custom(md);
                    }
                }
            }
            return ja != null;
        }
    }
}
