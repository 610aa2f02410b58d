/*
 * Creates a fresh temporary folder for each derived test and points the data, users and sessions
 * environment variables there. It also writes an activation config and an English UI culture, and
 * on Dispose clears the managed variables and deletes the folder. Parallel test runs are turned
 * off for the assembly because these environment variables are shared by the whole process.
 */
using System.Runtime.InteropServices;
using TimeControl.Shared;
using TimeControl.Shared.Localization;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TimeControl.Tests;

/// <summary>Each test gets its own data folder (TC_DATA_DIR), users file (TC_USERS_FILE) and sessions file.</summary>
public abstract class TestData : IDisposable
{
    protected TestData()
    {
        Root = Directory.CreateTempSubdirectory("tc-test-").FullName;
        Environment.SetEnvironmentVariable("TC_DATA_DIR", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("TC_USERS_FILE", Path.Combine(Root, "users.txt"));
        SessionsFile = Path.Combine(Root, "sessions.txt");
        SetNativeEnv("TC_SESSIONS_FILE", SessionsFile, 1);
        // Runs after TC_DATA_DIR is set, so the directories are created inside the temporary
        // folder before the config files are written there.
        StoragePaths.EnsureDirectories();
        File.WriteAllText(StoragePaths.ActivationConfigFile, "{\"BaseUrl\":\"http://127.0.0.1:9\"}");
        File.WriteAllText(Path.Combine(StoragePaths.RootDirectory, "ui.json"), "{\"Culture\":\"en\"}");
        // Loads the "en" culture just written to ui.json, so the English messages the tests assert
        // on are used.
        UiLocale.ApplySavedOrDefault();
    }

    protected string Root { get; }

    /// <summary>The sessions stand-in reads TC_SESSIONS_FILE in native code, which sees only the native environment.</summary>
    protected string SessionsFile { get; }

    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetNativeEnv(string name, string value, int overwrite);

    protected void Sessions(params string[] lines) => File.WriteAllLines(SessionsFile, lines);

    protected static void WriteUsers(params string[] lines) =>
        File.WriteAllLines(Environment.GetEnvironmentVariable("TC_USERS_FILE")!, lines);

    protected static string ReadUsers() => File.ReadAllText(Environment.GetEnvironmentVariable("TC_USERS_FILE")!);

    protected static void Limit(params UserLimitSettings[] users) =>
        new SettingsStore().Save(new AppSettings { Users = users.ToList() });

    public virtual void Dispose()
    {
        Environment.SetEnvironmentVariable("TC_DATA_DIR", null);
        Environment.SetEnvironmentVariable("TC_USERS_FILE", null);
        // An IOException while deleting is ignored so that cleanup does not fail the test.
        // TC_SESSIONS_FILE stays set, and the next test's constructor overwrites it.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
