/*
 * Keeps past days' per-user minutes in one JSON file. Archive stores a whole day at a time,
 * replacing any entry with the same date key. GetRecentDays reads that history back for one user
 * as a chart-ready list.
 */
using TimeControl.Shared.Localization;

namespace TimeControl.Shared;

/// <summary>Past days' usage (usage-history.json), filled when <see cref="UsageStore"/> rolls over to a new day.</summary>
public sealed class UsageHistoryStore
{
    public void Archive(UsageState day)
    {
        var history = Load();
        // Removing the same date first means archiving a day twice leaves one entry, holding the
        // latest users.
        history.Days.RemoveAll(d => string.Equals(d.Date, day.Date, StringComparison.Ordinal));
        history.Days.Add(new UsageHistoryDay { Date = day.Date, Users = day.Users });
        JsonFileStore.Write(StoragePaths.UsageHistoryFile, history);
    }

    /// <summary>The last <paramref name="days"/> days for one user, oldest first, today last.</summary>
    public IReadOnlyList<(string DateKey, string Label, double Minutes)> GetRecentDays(string userName, double todayMinutes, int days)
    {
        var history = Load();
        var list = new List<(string DateKey, string Label, double Minutes)>();
        // With days = 3 the loop runs back = 2, 1, 0, so the list goes from two days ago to today;
        // a days value of zero or less gives an empty list.
        for (var back = days - 1; back >= 0; back--)
        {
            var date = DateTime.Today.AddDays(-back);
            var key = CalendarDates.KeyFrom(date);
            // Today comes from the caller's live count, because the history only holds days that
            // have already rolled over; a missing day or user counts as 0.
            var minutes = back == 0
                ? todayMinutes
                : history.Days.FirstOrDefault(d => d.Date == key)?.Users
                    .FirstOrDefault(u => string.Equals(u.UserName, userName, StringComparison.OrdinalIgnoreCase))?.MinutesUsed ?? 0;
            // The label key is "Day" plus the first three letters of the English weekday name, for
            // example "DayMon".
            list.Add((key, UiText.Get("Day" + date.DayOfWeek.ToString()[..3]), minutes));
        }

        return list;
    }

    private static UsageHistoryState Load()
    {
        var history = JsonFileStore.Read(StoragePaths.UsageHistoryFile, static () => new UsageHistoryState());
        history.Days ??= new List<UsageHistoryDay>();
        return history;
    }
}
