/*
 * Data models for per-user time limits, allowed hours, app rules and daily usage counters, shaped
 * for JSON storage. UserLimitSettings keeps a single DailyLimitMinutes value alongside optional
 * per-weekday limits. The GetEffective methods fill missing parts with defaults without storing
 * them, while EnsureWeekdayLimits creates and normalizes them in place.
 */
namespace TimeControl.Shared;

/// <summary>
/// Per-day minute allowances, 120 each by default. FromUniform and SetFor clamp negative input to
/// 0, e.g. FromUniform(-5) sets every day to 0, but the property setters do not clamp.
/// </summary>
public sealed class WeekdayMinuteLimits
{
    public int Monday { get; set; } = 120;
    public int Tuesday { get; set; } = 120;
    public int Wednesday { get; set; } = 120;
    public int Thursday { get; set; } = 120;
    public int Friday { get; set; } = 120;
    public int Saturday { get; set; } = 120;
    public int Sunday { get; set; } = 120;

    public static WeekdayMinuteLimits FromUniform(int minutes)
    {
        var m = Math.Max(0, minutes);
        return new WeekdayMinuteLimits
        {
            Monday = m,
            Tuesday = m,
            Wednesday = m,
            Thursday = m,
            Friday = m,
            Saturday = m,
            Sunday = m,
        };
    }

    /// <summary>
    /// Throws ArgumentOutOfRangeException for a value outside the seven DayOfWeek members, e.g.
    /// (DayOfWeek)7.
    /// </summary>
    public int GetFor(DayOfWeek day) => day switch
    {
        DayOfWeek.Monday => Monday,
        DayOfWeek.Tuesday => Tuesday,
        DayOfWeek.Wednesday => Wednesday,
        DayOfWeek.Thursday => Thursday,
        DayOfWeek.Friday => Friday,
        DayOfWeek.Saturday => Saturday,
        DayOfWeek.Sunday => Sunday,
        _ => throw new ArgumentOutOfRangeException(nameof(day), day, null),
    };

    public void SetFor(DayOfWeek day, int minutes)
    {
        var value = Math.Max(0, minutes);
        switch (day)
        {
            case DayOfWeek.Monday:
                Monday = value;
                break;
            case DayOfWeek.Tuesday:
                Tuesday = value;
                break;
            case DayOfWeek.Wednesday:
                Wednesday = value;
                break;
            case DayOfWeek.Thursday:
                Thursday = value;
                break;
            case DayOfWeek.Friday:
                Friday = value;
                break;
            case DayOfWeek.Saturday:
                Saturday = value;
                break;
            case DayOfWeek.Sunday:
                Sunday = value;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(day), day, null);
        }
    }

    /// <summary>
    /// Returns an independent copy, so edits to it leave the original unchanged.
    /// </summary>
    public WeekdayMinuteLimits Clone() => new()
    {
        Monday = Monday,
        Tuesday = Tuesday,
        Wednesday = Wednesday,
        Thursday = Thursday,
        Friday = Friday,
        Saturday = Saturday,
        Sunday = Sunday,
    };
}

public sealed class UserLimitSettings
{
    public string UserName { get; set; } = string.Empty;
    public bool Enabled { get; set; }
    public int DailyLimitMinutes { get; set; } = 120;

    /// <summary>Jesli null — równy limit w kazdy dzien (DailyLimitMinutes).</summary>
    public WeekdayMinuteLimits? WeekdayLimits { get; set; }

    /// <summary>Dozwolone okno godzin (domyslnie 24h).</summary>
    public AllowedHoursSettings? AllowedHours { get; set; }

    /// <summary>Opcjonalne limity per aplikacja (TimeControl JSON).</summary>
    public List<AppRule> AppRules { get; set; } = new();

    /// <summary>
    /// When WeekdayLimits is null this builds a new uniform object on each call, so changes made to
    /// the returned object are not kept.
    /// </summary>
    public WeekdayMinuteLimits GetEffectiveWeekdayLimits() =>
        WeekdayLimits ?? WeekdayMinuteLimits.FromUniform(DailyLimitMinutes);

    public AllowedHoursSettings GetEffectiveAllowedHours() =>
        AllowedHours ?? new AllowedHoursSettings();

    /// <summary>
    /// Mutates the settings: a null list is replaced with an empty one, and each rule is normalized
    /// in place before the same list is returned.
    /// </summary>
    public IReadOnlyList<AppRule> GetEffectiveAppRules()
    {
        AppRules ??= new List<AppRule>();
        foreach (var rule in AppRules)
            rule.Normalize();
        return AppRules;
    }

    public int GetLimitMinutesFor(DayOfWeek day) => GetEffectiveWeekdayLimits().GetFor(day);

    public int GetTodayLimitMinutes() => GetLimitMinutesFor(DateTime.Today.DayOfWeek);

    /// <summary>
    /// Uses the current local time when no time is given.
    /// </summary>
    public bool IsInAllowedHoursNow(DateTime? localNow = null) =>
        GetEffectiveAllowedHours().IsWithinAllowedWindow(localNow ?? DateTime.Now);

    /// <summary>
    /// Order matters: WeekdayLimits is built from the current DailyLimitMinutes before that field
    /// is overwritten with today's limit. Example: with Monday at 60 and Saturday at 180, calling
    /// this on a Saturday sets DailyLimitMinutes to 180.
    /// </summary>
    public void EnsureWeekdayLimits()
    {
        if (WeekdayLimits == null)
            WeekdayLimits = WeekdayMinuteLimits.FromUniform(DailyLimitMinutes);

        DailyLimitMinutes = GetTodayLimitMinutes();

        if (AllowedHours == null)
            AllowedHours = new AllowedHoursSettings();

        AllowedHours.Normalize();

        if (AppRules == null)
            AppRules = new List<AppRule>();

        foreach (var rule in AppRules)
            rule.Normalize();

        // Runs after Normalize, so rules are dropped based on their normalized ExecutableName.
        AppRules.RemoveAll(r => string.IsNullOrWhiteSpace(r.ExecutableName));
    }
}

public sealed class AppSettings
{
    public List<UserLimitSettings> Users { get; set; } = new();
}

public sealed class UserUsageEntry
{
    public string UserName { get; set; } = string.Empty;
    /// <summary>
    /// Stored as a double, so partial minutes can be kept.
    /// </summary>
    public double MinutesUsed { get; set; }
}

/// <summary>
/// Usage counters for one calendar day. Date starts as today's key when an instance is created, and
/// a value read from JSON replaces it.
/// </summary>
public sealed class UsageState
{
    /// <summary>Kalendarzowy dzien licznika.</summary>
    public string Date { get; set; } = CalendarDates.TodayKey();
    public List<UserUsageEntry> Users { get; set; } = new();
}

/// <summary>
/// Unlike UsageState, Date starts empty here and must be set by whoever creates the entry.
/// </summary>
public sealed class UsageHistoryDay
{
    /// <summary>Kalendarzowy dzien.</summary>
    public string Date { get; set; } = string.Empty;
    public List<UserUsageEntry> Users { get; set; } = new();
}

public sealed class UsageHistoryState
{
    public List<UsageHistoryDay> Days { get; set; } = new();
}
