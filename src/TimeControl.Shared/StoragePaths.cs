namespace TimeControl.Shared;

/// <summary>
/// The data folder shared by the service, Admin, Tray and the uninstall helper: PCTimeGatekeeper under the
/// common application data folder (ProgramData on Windows), or the folder TC_DATA_DIR names.
/// </summary>
public static class StoragePaths
{
    /// <summary>
    /// Evaluated on every access, so all paths follow the current TC_DATA_DIR. An empty variable
    /// falls back to the default folder.
    /// </summary>
    public static string RootDirectory =>
        Environment.GetEnvironmentVariable("TC_DATA_DIR") is { Length: > 0 } dir
            ? dir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PCTimeGatekeeper");

    public static string SettingsFile => Path.Combine(RootDirectory, "settings.json");
    public static string UsageFile => Path.Combine(RootDirectory, "usage.json");
    public static string UsageHistoryFile => Path.Combine(RootDirectory, "usage-history.json");
    public static string StatusFile => Path.Combine(RootDirectory, "status.json");
    public static string ClockGuardFile => Path.Combine(RootDirectory, "clock-guard.json");
    public static string DisabledAccountsFile => Path.Combine(RootDirectory, "disabled-accounts.json");
    public static string ActivationConfigFile => Path.Combine(RootDirectory, "activation.json");
    public static string LicenseFile => Path.Combine(RootDirectory, "license.json");

    /// <summary>
    /// Can run before every read or write, because CreateDirectory does nothing for an existing
    /// folder.
    /// </summary>
    public static void EnsureDirectories() => Directory.CreateDirectory(RootDirectory);
}
