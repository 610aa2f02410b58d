// STAND-IN for System.DirectoryServices.AccountManagement, whose calls work on Windows only.
// Compiled into TimeControl.Shared when building off Windows, with only the members LocalAccountGate and
// LocalUserDirectory call. The machine's local accounts are a plain users file named by TC_USERS_FILE,
// one account a line: "<userName> enabled|disabled [display name]". Enabling or disabling an account and
// Save() rewrite that line. No file, no accounts.
namespace System.DirectoryServices.AccountManagement;

public enum ContextType
{
    Machine,
}

public enum IdentityType
{
    SamAccountName,
}

public sealed class PrincipalContext : IDisposable
{
    /// <summary>
    /// The context type is ignored and nothing is opened, unlike the real class, which binds to the
    /// machine's account store here.
    /// </summary>
    public PrincipalContext(ContextType contextType)
    {
    }

    private static string? FilePath => Environment.GetEnvironmentVariable("TC_USERS_FILE");

    internal List<UserPrincipal> ReadAll()
    {
        var users = new List<UserPrincipal>();
        if (string.IsNullOrWhiteSpace(FilePath) || !File.Exists(FilePath))
            return users;

        foreach (var line in File.ReadAllLines(FilePath))
        {
            var parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2 || parts[0].StartsWith('#'))
                continue;

            users.Add(new UserPrincipal(this)
            {
                SamAccountName = parts[0],
                Enabled = !string.Equals(parts[1], "disabled", StringComparison.OrdinalIgnoreCase),
                DisplayName = parts.Length > 2 ? parts[2].Trim() : null,
            });
        }

        return users;
    }

    internal void Save(UserPrincipal user)
    {
        var lines = File.ReadAllLines(FilePath!).Select(line =>
        {
            var parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2 || !string.Equals(parts[0], user.SamAccountName, StringComparison.OrdinalIgnoreCase))
                return line;

            parts[1] = user.Enabled == false ? "disabled" : "enabled";
            return string.Join(' ', parts);
        });
        File.WriteAllLines(FilePath!, lines.ToList());
    }

    public void Dispose()
    {
    }
}

public abstract class Principal : IDisposable
{
    public string? SamAccountName { get; internal set; }

    public string? DisplayName { get; internal set; }

    public void Dispose()
    {
    }
}

public sealed class UserPrincipal : Principal
{
    public UserPrincipal(PrincipalContext context)
    {
        Context = context;
    }

    internal PrincipalContext Context { get; }

    public bool? Enabled { get; set; }

    public static UserPrincipal? FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue) =>
        context.ReadAll().FirstOrDefault(u => string.Equals(u.SamAccountName, identityValue, StringComparison.OrdinalIgnoreCase));

    public void Save() => Context.Save(this);
}

public sealed class PrincipalSearcher : IDisposable
{
    private readonly UserPrincipal _queryFilter;

    public PrincipalSearcher(UserPrincipal queryFilter)
    {
        _queryFilter = queryFilter;
    }

    /// <summary>
    /// Returns every account in the users file whatever the query filter holds, while the real
    /// PrincipalSearcher returns only principals that match the filter's set properties.
    /// </summary>
    public PrincipalSearchResult<Principal> FindAll() => new(_queryFilter.Context.ReadAll());

    public void Dispose()
    {
    }
}

public sealed class PrincipalSearchResult<T> : List<T>, IDisposable
{
    public PrincipalSearchResult(IEnumerable<T> items) : base(items)
    {
    }

    public void Dispose()
    {
    }
}
