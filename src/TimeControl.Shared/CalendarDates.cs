using System.Globalization;

namespace TimeControl.Shared;

/// <summary>
/// Calendar dates for usage-day locking only — not the session countdown clock.
/// A false "new day" here must never restart the allowance timer.
/// </summary>
public static class CalendarDates
{
    /// <summary>
    /// Invariant "yyyy-MM-dd" keys sort in date order under ordinal comparison. ClockGuard depends
    /// on this when it compares dates.
    /// </summary>
    public static string TodayKey() =>
        DateOnly.FromDateTime(DateTime.Today).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public static string KeyFrom(DateTime localDate) =>
        DateOnly.FromDateTime(localDate.Date).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public static string FormatLocal(DateTimeOffset value)
        => value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
}
