/*
 * Loads and saves AppSettings as JSON in the settings file and finds one user's limits by name,
 * ignoring case.
 */
namespace TimeControl.Shared;

public sealed class SettingsStore
{
    public AppSettings Load()
    {
        var settings = JsonFileStore.Read(StoragePaths.SettingsFile, static () => new AppSettings());
        // A null Users list in the file becomes an empty list, so FindUser can enumerate it
        // without a null check.
        settings.Users ??= new List<UserLimitSettings>();
        return settings;
    }

    public void Save(AppSettings settings) => JsonFileStore.Write(StoragePaths.SettingsFile, settings);

    public UserLimitSettings? FindUser(AppSettings settings, string userName) =>
        settings.Users.FirstOrDefault(u => string.Equals(u.UserName, userName, StringComparison.OrdinalIgnoreCase));
}
