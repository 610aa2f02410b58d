using TimeControl.Shared;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TimeControl.Tests;

/// <summary>Each test gets its own data folder (TC_DATA_DIR) and users file (TC_USERS_FILE).</summary>
public abstract class TestData : IDisposable
{
    protected TestData()
    {
        Root = Directory.CreateTempSubdirectory("tc-test-").FullName;
        Environment.SetEnvironmentVariable("TC_DATA_DIR", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("TC_USERS_FILE", Path.Combine(Root, "users.txt"));
        StoragePaths.EnsureDirectories();
    }

    protected string Root { get; }

    protected static void WriteUsers(params string[] lines) =>
        File.WriteAllLines(Environment.GetEnvironmentVariable("TC_USERS_FILE")!, lines);

    protected static string ReadUsers() => File.ReadAllText(Environment.GetEnvironmentVariable("TC_USERS_FILE")!);

    protected static void Limit(params UserLimitSettings[] users) =>
        new SettingsStore().Save(new AppSettings { Users = users.ToList() });

    public virtual void Dispose()
    {
        Environment.SetEnvironmentVariable("TC_DATA_DIR", null);
        Environment.SetEnvironmentVariable("TC_USERS_FILE", null);
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
