/*
 * Persists the set of account names recorded as disabled in one JSON file, with case-insensitive
 * add and remove. Every operation loads, changes and saves the file under one lock, and
 * AccountRecovery reads the list through GetTracked.
 */
namespace TimeControl.Shared;

/// <summary>
/// Records which standard accounts <see cref="LocalAccountGate"/> disabled at logon so
/// recovery can restore them without a profile name hard-coded in the installer.
/// </summary>
public sealed class DisabledAccountsState
{
    public List<string> UserNames { get; set; } = new();
}

public static class DisabledAccountStore
{
    /// <summary>
    /// Serializes the read-modify-write of the file within this process.
    /// </summary>
    private static readonly object Gate = new();

    public static void MarkDisabled(string userName)
    {
        // Blank names and names that LocalAccountGate marks never-disable are not recorded.
        if (string.IsNullOrWhiteSpace(userName) || LocalAccountGate.IsNeverDisable(userName))
        {
            return;
        }

        lock (Gate)
        {
            var state = Load();
            // A name already present in any casing causes no write.
            if (state.UserNames.Any(u => string.Equals(u, userName, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            state.UserNames.Add(userName.Trim());
            Save(state);
        }
    }

    public static void MarkEnabled(string userName)
    {
        if (string.IsNullOrWhiteSpace(userName))
        {
            return;
        }

        lock (Gate)
        {
            var state = Load();
            // Removes every case-insensitive match and rewrites the file only if something was
            // removed.
            if (state.UserNames.RemoveAll(u =>
                    string.Equals(u, userName, StringComparison.OrdinalIgnoreCase)) > 0)
            {
                Save(state);
            }
        }
    }

    public static IReadOnlyList<string> GetTracked()
    {
        lock (Gate)
        {
            return Load().UserNames.ToArray();
        }
    }

    public static void Clear()
    {
        lock (Gate)
        {
            Save(new DisabledAccountsState());
        }
    }

    private static DisabledAccountsState Load()
    {
        // A missing file reads as an empty list.
        if (!File.Exists(StoragePaths.DisabledAccountsFile))
        {
            return new DisabledAccountsState();
        }

        return JsonFileStore.Read(StoragePaths.DisabledAccountsFile, static () => new DisabledAccountsState());
    }

    private static void Save(DisabledAccountsState state)
        => JsonFileStore.Write(StoragePaths.DisabledAccountsFile, state);
}
