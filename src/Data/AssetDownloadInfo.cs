/*
 * Holds a single auto-import flag that defaults to off.
 */
namespace NortaRio.Data
{
    class AssetDownloadInfo
    {
        public bool AutoImport { get; set; } = false;
    }
}
