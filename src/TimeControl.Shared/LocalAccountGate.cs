/*
 * Enables or disables local Windows accounts through the machine's SAM store and reads back their
 * enabled state, refusing to touch a fixed set of built-in accounts. Each successful change, and
 * each request that already matches the current state, is mirrored into DisabledAccountStore.
 */
using System.DirectoryServices.AccountManagement;

namespace TimeControl.Shared;

public static class LocalAccountGate
{
    private static readonly HashSet<string> NeverDisable = new(StringComparer.OrdinalIgnoreCase)
    {
        "Administrator",
        "DefaultAccount",
        "Guest",
        "WDAGUtilityAccount",
    };

    /// <summary>
    /// The match ignores case. Blank names return false here, though TrySetLogonAllowed rejects
    /// them separately.
    /// </summary>
    public static bool IsNeverDisable(string userName) =>
        !string.IsNullOrWhiteSpace(userName) && NeverDisable.Contains(userName);

    /// <summary>
    /// Ustawia flage Account disabled w SAM (jak Computer Management / netplwiz).
    /// Logowanie jest blokowane przez system — bez ekranow zamykania w kliencie.
    /// </summary>
    public static bool TrySetLogonAllowed(string userName, bool allowed, out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(userName) || NeverDisable.Contains(userName))
        {
            error = "Protected or empty account.";
            return false;
        }

        try
        {
            using var context = new PrincipalContext(ContextType.Machine);
            using var user = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, userName);
            if (user == null)
            {
                error = "User not found.";
                return false;
            }

            // When the account is already in the requested state nothing is saved, but
            // DisabledAccountStore is still updated to match the account.
            if (user.Enabled == allowed)
            {
                if (allowed) DisabledAccountStore.MarkEnabled(userName);
                else DisabledAccountStore.MarkDisabled(userName);
                return true;
            }

            user.Enabled = allowed;
            user.Save();

            if (allowed) DisabledAccountStore.MarkEnabled(userName);
            else DisabledAccountStore.MarkDisabled(userName);
            return true;
        }
        catch (Exception ex)
        {
            // Any failure, including lacking rights to change the account during Save, is reported
            // through error instead of being thrown.
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Returns the account's Enabled flag. Null comes back both when the user is not found and when
    /// the lookup throws, so callers cannot tell the two apart.
    /// </summary>
    public static bool? IsLogonAllowed(string userName)
    {
        try
        {
            using var context = new PrincipalContext(ContextType.Machine);
            using var user = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, userName);
            return user?.Enabled;
        }
        catch
        {
            return null;
        }
    }
}
