/*
 * Re-enables logon for every account that DisabledAccountStore tracks plus every enabled user in
 * the saved settings. Accounts that LocalAccountGate marks never-disable are skipped, and each
 * name is reported as recovered, skipped or failed.
 */
namespace TimeControl.Shared;

public static class AccountRecovery
{
    public static AccountRecoveryResult ReEnableManagedAccounts()
    {
        // The set is case-insensitive, so a name that is tracked and also listed in settings with
        // different casing is processed once.
        var tracked = new HashSet<string>(DisabledAccountStore.GetTracked(), StringComparer.OrdinalIgnoreCase);

        try
        {
            var settings = new SettingsStore().Load();
            foreach (var user in settings.Users.Where(u => u.Enabled))
            {
                tracked.Add(user.UserName);
            }
        }
        catch
        {
            // Tracked accounts are still re-enabled when settings are unreadable.
        }

        var recovered = new List<string>();
        var skipped = new List<string>();
        var failed = new List<string>();

        foreach (var userName in tracked.OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
        {
            if (LocalAccountGate.IsNeverDisable(userName))
            {
                skipped.Add(userName);
                continue;
            }

            if (LocalAccountGate.TrySetLogonAllowed(userName, true, out var error))
            {
                recovered.Add(userName);
            }
            else
            {
                // A failure that carries an error message is reported as "name: message"; a
                // failure without one is reported as just the name.
                failed.Add(string.IsNullOrWhiteSpace(error) ? userName : $"{userName}: {error}");
            }
        }

        return new AccountRecoveryResult(recovered, skipped, failed);
    }
}
