using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace TimeControl.Shared.Remote;

public sealed class RemoteOverrideState
{
    public string? PauseUntilUtc { get; set; }
    public List<RemoteUserOverride> Users { get; set; } = new();
}

public sealed class RemoteUserOverride
{
    public string UserName { get; set; } = "";
    public string? UnlockUntilUtc { get; set; }
    public string? LockUntilUtc { get; set; }
    public double BonusMinutes { get; set; }
    public string BonusDate { get; set; } = "";
}

public static class RemoteOverrideStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true,
    };

    public static string FilePath => Path.Combine(StoragePaths.RootDirectory, "remote-overrides.json");

    public static RemoteOverrideState Load()
    {
        StoragePaths.EnsureDirectories();
        if (!File.Exists(FilePath))
            return new RemoteOverrideState();

        try
        {
            var json = File.ReadAllText(FilePath);
            return JsonSerializer.Deserialize<RemoteOverrideState>(json, JsonOptions) ?? new RemoteOverrideState();
        }
        catch
        {
            return new RemoteOverrideState();
        }
    }

    public static void Save(RemoteOverrideState state)
    {
        StoragePaths.EnsureDirectories();
        File.WriteAllText(FilePath, JsonSerializer.Serialize(state, JsonOptions));
        ProgramDataAcl.EnsureSecure();
    }

    public static RemoteUserOverride GetOrAdd(RemoteOverrideState state, string userName)
    {
        var existing = state.Users.FirstOrDefault(u => string.Equals(u.UserName, userName, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
            return existing;

        existing = new RemoteUserOverride { UserName = userName };
        state.Users.Add(existing);
        return existing;
    }

    public static bool IsPauseActive(RemoteOverrideState state, DateTimeOffset utcNow)
    {
        if (string.IsNullOrWhiteSpace(state.PauseUntilUtc))
            return false;
        return DateTimeOffset.TryParse(state.PauseUntilUtc, null,
            System.Globalization.DateTimeStyles.RoundtripKind, out var until) && until > utcNow;
    }

    public static double EffectiveBonusMinutes(RemoteUserOverride? entry, string todayKey)
    {
        if (entry == null || entry.BonusMinutes <= 0)
            return 0;
        return string.Equals(entry.BonusDate, todayKey, StringComparison.Ordinal) ? entry.BonusMinutes : 0;
    }

    public static bool IsUnlockActive(RemoteUserOverride? entry, DateTimeOffset utcNow)
    {
        if (entry == null || string.IsNullOrWhiteSpace(entry.UnlockUntilUtc))
            return false;
        return DateTimeOffset.TryParse(entry.UnlockUntilUtc, null,
            System.Globalization.DateTimeStyles.RoundtripKind, out var until) && until > utcNow;
    }

    public static bool IsLockActive(RemoteUserOverride? entry, DateTimeOffset utcNow)
    {
        if (entry == null || string.IsNullOrWhiteSpace(entry.LockUntilUtc))
            return false;
        return DateTimeOffset.TryParse(entry.LockUntilUtc, null,
            System.Globalization.DateTimeStyles.RoundtripKind, out var until) && until > utcNow;
    }
}
