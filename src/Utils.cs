using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NortaRio;
using NortaRio.Data;

/// <summary>
/// Paths, logging, password protection, version checks and asset files of the plug-in.
/// </summary>
public static class Utils
{
    private static string LocalApplicationData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    // Kept outside DefaultPath, so that the folder the user picked is found again after a restart.
    private static string CustomPluginPathFile => Path.Combine(LocalApplicationData, "TelvoNex.path");

    public static string CustomPluginPath
    {
        get { return File.Exists(CustomPluginPathFile) ? File.ReadAllText(CustomPluginPathFile).Trim() : null; }
        set { File.WriteAllText(CustomPluginPathFile, value); }
    }

    /// <summary>
    /// Setting it to false drops the custom path, so the default one is used again.
    /// </summary>
    public static bool HasCustomPluginPath
    {
        get { return CustomPluginPath != null; }
        set
        {
            if (!value)
            {
                File.Delete(CustomPluginPathFile);
            }
        }
    }

    // The path properties are read while Settings is built, so none of them may log.
    public static string DefaultPath => CustomPluginPath ?? Path.Combine(LocalApplicationData, "TelvoNex");

    public static string DefaultDataPath => Path.Combine(DefaultPath, "data");

    public static string DefaultSettingsPath => Path.Combine(DefaultPath, "settings.json");

    public static string DefaultLogPath => Path.Combine(DefaultPath, "telvonex.log");

    public static Autodesk.Max.IInterface MaxCoreInterface => Autodesk.Max.GlobalInterface.Instance.COREInterface;

    #region Log

    public static void Debug(string message, [CallerFilePath] string file = "", [CallerMemberName] string method = "", [CallerLineNumber] int line = 0)
    {
        Log("DEBUG", message, file, method, line);
    }

    public static void Warning(string message, [CallerFilePath] string file = "", [CallerMemberName] string method = "", [CallerLineNumber] int line = 0)
    {
        Log("WARNING", message, file, method, line);
    }

    public static void Error(string message, [CallerFilePath] string file = "", [CallerMemberName] string method = "", [CallerLineNumber] int line = 0)
    {
        Log("ERROR", message, file, method, line);
    }

    public static void Critical(string message, [CallerFilePath] string file = "", [CallerMemberName] string method = "", [CallerLineNumber] int line = 0)
    {
        Log("CRITICAL", message, file, method, line);
    }

    private static void Log(string level, string message, string file, string method, int line)
    {
        try
        {
            // The file name is cut at either separator, since a Windows build records caller paths
            // with backslashes.
            string where = file.Split('\\', '/').Last() + ":" + line + " " + method;
            File.AppendAllText(Settings.GetString("log_path", DefaultLogPath),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + level + " " + where + " " + message + Environment.NewLine);
        }
        catch (Exception)
        {
        }
    }

    #endregion

    #region Password

    public static string Encrypt(string text)
    {
        if (text == null)
        {
            return null;
        }
        return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser));
    }

    /// <summary>
    /// Null, or text that this user did not encrypt, gives null.
    /// </summary>
    public static string Decrypt(string text)
    {
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(text), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception)
        {
            return null;
        }
    }

    #endregion

    #region Version

    /// <summary>
    /// True unless the shop announced a newer version than this one.
    /// </summary>
    public static bool IsCurrentVersion()
    {
        return Config.VERSION_CODE >= Settings.GetInt("version_code");
    }

    /// <summary>
    /// True when this version may no longer be used: it is below the announced minimum, or its
    /// expiry date has passed.
    /// </summary>
    public static bool IsScrappedVersion()
    {
        // The settings hold the date as Json.NET writes it, in the invariant culture.
        DateTime expiry;
        return Config.VERSION_CODE < Settings.GetInt("min_version")
            || (DateTime.TryParse(Settings.GetString("expiry_date", ""), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out expiry) && expiry < DateTime.Now);
    }

    /// <summary>
    /// The downloaded installer of the announced version, when it is there and newer than this one.
    /// </summary>
    public static string CurrentInstallerPath()
    {
        int version = Settings.GetInt("version_code");
        string path = Path.Combine(Settings.GetString("data_path", DefaultDataPath), "TelvoNex_" + version + ".exe");
        return version > Config.VERSION_CODE && File.Exists(path) ? path : null;
    }

    #endregion

    #region Assets

    /// <summary>
    /// Each asset has a folder of its own, "rp_" and its id, in the data folder.
    /// </summary>
    public static string AssetFilePath(Asset asset, string filename = null)
    {
        return Path.Combine(AssetFolder(asset), filename ?? asset.Filename);
    }

    public static bool AssetIsLocal(Asset asset)
    {
        string folder = AssetFolder(asset);
        return Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any();
    }

    private static string AssetFolder(Asset asset)
    {
        return Path.Combine(Settings.GetString("data_path", DefaultDataPath), "rp_" + asset.Id);
    }

    /// <summary>
    /// The shop names an asset's file after the product's name.
    /// </summary>
    public static string GuessFilename(Asset asset)
    {
        return asset.Name + ".zip";
    }

    #endregion

    public static ImageSource getImageSourceFromResource(string name)
    {
        return new BitmapImage(new Uri("pack://application:,,,/TelvoNex;component/Resources/" + name));
    }
}
