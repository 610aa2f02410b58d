/*
 * Keeps today's per-user minutes in a JSON file and starts a new day on load. Callers Load, change
 * the returned UsageState with AddMinutes or SetMinutesUsed, and then Save it; the store keeps no
 * copy of the state. User names match without regard to case, and the first AddMinutes or
 * SetMinutesUsed for a name creates its entry.
 */
namespace TimeControl.Shared;

/// <summary>Today's minutes per user (usage.json). A new calendar day starts at zero; the old day goes to the history.</summary>
public sealed class UsageStore
{
    private readonly UsageHistoryStore _history = new();

    public UsageState Load()
    {
        var state = JsonFileStore.Read(StoragePaths.UsageFile, static () => new UsageState());
        state.Users ??= new List<UserUsageEntry>();
        var today = CalendarDates.TodayKey();
        // The state is kept when today's key does not sort after the stored date, which covers the
        // same day and also a stored date that sorts later than today.
        if (string.CompareOrdinal(today, state.Date) <= 0)
            return state;

        var fresh = new UsageState { Date = today };
        try
        {
            // Archiving comes before saving the fresh day, so if Archive throws, the old day's
            // file is not overwritten by the empty one.
            _history.Archive(state);
            Save(fresh);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            // Readers without write access (the Tray) still get today's empty count; the service persists it.
        }

        return fresh;
    }

    public void Save(UsageState state) => JsonFileStore.Write(StoragePaths.UsageFile, state);

    /// <summary>
    /// Negative minutes are clamped to 0, so AddMinutes never lowers usage: adding -5 to 20 leaves
    /// 20.
    /// </summary>
    public void AddMinutes(UsageState state, string userName, double minutes) =>
        GetOrAdd(state, userName).MinutesUsed += Math.Max(0, minutes);

    /// <summary>
    /// An unknown user reads as 0 and, unlike the setters, adds no entry.
    /// </summary>
    public double GetMinutesUsed(UsageState state, string userName) => Find(state, userName)?.MinutesUsed ?? 0;

    /// <summary>
    /// Unlike AddMinutes this replaces the count, clamping a negative value to 0.
    /// </summary>
    public void SetMinutesUsed(UsageState state, string userName, double minutes) =>
        GetOrAdd(state, userName).MinutesUsed = Math.Max(0, minutes);

    private static UserUsageEntry? Find(UsageState state, string userName) =>
        state.Users.FirstOrDefault(u => string.Equals(u.UserName, userName, StringComparison.OrdinalIgnoreCase));

    private static UserUsageEntry GetOrAdd(UsageState state, string userName)
    {
        var entry = Find(state, userName);
        if (entry is null)
        {
            entry = new UserUsageEntry { UserName = userName };
            state.Users.Add(entry);
        }

        return entry;
    }
}
