namespace NortaRio
{
    /// <summary>
    /// The tab LoginWindow opens with; Unspecified opens the first one.
    /// </summary>
    public enum SettingsTabs
    {
        Unspecified,
        Account,
        Settings
    }
}
