/*
 * Lists local machine user accounts, sorted by user name, skipping built-in and service accounts
 * and, unless requested, disabled ones.
 */
using System.DirectoryServices.AccountManagement;

namespace TimeControl.Shared;

public sealed class LocalUserInfo
{
    public required string UserName { get; init; }
    public string DisplayName { get; init; } = string.Empty;
    public bool IsEnabled { get; init; }
}

public static class LocalUserDirectory
{
    private static readonly HashSet<string> ExcludedUsers = new(StringComparer.OrdinalIgnoreCase)
    {
        "Administrator",
        "DefaultAccount",
        "Guest",
        "WDAGUtilityAccount",
        "SYSTEM",
        "LOCAL SERVICE",
        "NETWORK SERVICE",
    };

    public static IReadOnlyList<LocalUserInfo> ListInteractiveUsers(bool includeDisabled = false)
    {
        var list = new List<LocalUserInfo>();
        using var context = new PrincipalContext(ContextType.Machine);
        // A blank UserPrincipal bound to the machine context acts as a query-by-example template
        // that matches every local user.
        using var searcher = new PrincipalSearcher(new UserPrincipal(context));

        using var results = searcher.FindAll();
        foreach (var principal in results)
        {
            // Disposes each returned principal once it has been processed, including the ones
            // skipped.
            using var owned = principal;
            if (principal is not UserPrincipal user)
                continue;

            if (string.IsNullOrWhiteSpace(user.SamAccountName))
                continue;

            if (ExcludedUsers.Contains(user.SamAccountName))
                continue;

            // Enabled is nullable and only an explicit false counts as disabled. An unknown state
            // is therefore listed and reported as IsEnabled = true.
            if (!includeDisabled && user.Enabled == false)
                continue;

            list.Add(new LocalUserInfo
            {
                UserName = user.SamAccountName,
                DisplayName = string.IsNullOrWhiteSpace(user.DisplayName) ? user.SamAccountName : user.DisplayName,
                IsEnabled = user.Enabled != false,
            });
        }

        return list
            .OrderBy(u => u.UserName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
