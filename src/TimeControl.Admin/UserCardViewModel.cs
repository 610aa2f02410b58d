/*
 * Holds one local user's editable settings and today's figures for binding, and converts between
 * them and the shared models. The Apply methods load WeekdayMinuteLimits, AllowedHoursSettings and
 * AppRule lists into fields and observable collections. The To methods build new shared objects
 * from them for saving. TodayLimitMinutes and RemainingMinutes are computed on each read from the
 * weekday fields and the usage figures, so every setter that feeds them goes through SetFigure to
 * raise change notices for both.
 */
using System.Collections.ObjectModel;
using TimeControl.Shared;
using UiText = TimeControl.Shared.Localization.UiText;

namespace TimeControl.Admin;

/// <summary>A local user's card and page: today's figures, weekday limits, allowed hours and app rules.</summary>
public sealed class UserCardViewModel : ViewModelBase
{
    private string _userName = string.Empty;
    private string _displayName = string.Empty;
    private bool _enabled;
    private double _minutesUsed;
    private double _bonusMinutesToday;
    private bool _windowsAccountEnabled;
    /// <summary>
    /// Daily minute limits per weekday; these seven fields feed TodayLimitMinutes.
    /// </summary>
    private int _sunday;
    private int _monday;
    private int _tuesday;
    private int _wednesday;
    private int _thursday;
    private int _friday;
    private int _saturday;
    private bool _allowedHoursEnabled;

    public string UserName
    {
        get => _userName;
        set => Set(ref _userName, value);
    }

    public string DisplayName
    {
        get => _displayName;
        set => Set(ref _displayName, value);
    }

    public bool Enabled
    {
        get => _enabled;
        set => Set(ref _enabled, value);
    }

    public double MinutesUsed
    {
        get => _minutesUsed;
        set => SetFigure(ref _minutesUsed, value);
    }

    public double BonusMinutesToday
    {
        get => _bonusMinutesToday;
        set => SetFigure(ref _bonusMinutesToday, value);
    }

    public bool WindowsAccountEnabled
    {
        get => _windowsAccountEnabled;
        set
        {
            if (Set(ref _windowsAccountEnabled, value))
            {
                // SignInStatusText is derived from this flag, so its change has to be announced as
                // well.
                OnPropertyChanged(nameof(SignInStatusText));
            }
        }
    }

    /// <summary>
    /// Builds a full limits object on each read and picks the day from the local clock.
    /// </summary>
    public int TodayLimitMinutes => ToWeekdayLimits().GetFor(DateTime.Today.DayOfWeek);

    /// <summary>
    /// Worked out by TimeMath from today's limit, the minutes used and today's bonus each time it
    /// is read.
    /// </summary>
    public double RemainingMinutes => TimeMath.RemainingMinutes(TodayLimitMinutes, MinutesUsed, BonusMinutesToday);

    public string SignInStatusText => UiText.Get(WindowsAccountEnabled ? "SignInAllowed" : "SignInBlocked");

    public string AllowedHoursSummary => ToAllowedHours().Summary;

    public int Sunday
    {
        get => _sunday;
        set => SetFigure(ref _sunday, value);
    }

    public int Monday
    {
        get => _monday;
        set => SetFigure(ref _monday, value);
    }

    public int Tuesday
    {
        get => _tuesday;
        set => SetFigure(ref _tuesday, value);
    }

    public int Wednesday
    {
        get => _wednesday;
        set => SetFigure(ref _wednesday, value);
    }

    public int Thursday
    {
        get => _thursday;
        set => SetFigure(ref _thursday, value);
    }

    public int Friday
    {
        get => _friday;
        set => SetFigure(ref _friday, value);
    }

    public int Saturday
    {
        get => _saturday;
        set => SetFigure(ref _saturday, value);
    }

    public bool AllowedHoursEnabled
    {
        get => _allowedHoursEnabled;
        set => Set(ref _allowedHoursEnabled, value);
    }

    public ObservableCollection<TimeWindowViewModel> AllowedWindows { get; } = new();

    public ObservableCollection<AppRuleViewModel> AppRules { get; } = new();

    public ObservableCollection<DayUsageBarViewModel> WeekBars { get; } = new();

    public void ApplyWeekdayLimits(WeekdayMinuteLimits limits)
    {
        Sunday = limits.Sunday;
        Monday = limits.Monday;
        Tuesday = limits.Tuesday;
        Wednesday = limits.Wednesday;
        Thursday = limits.Thursday;
        Friday = limits.Friday;
        Saturday = limits.Saturday;
    }

    public void ApplyAllowedHours(AllowedHoursSettings hours)
    {
        // The page shows the windows as Normalize leaves them in the passed object.
        hours.Normalize();
        AllowedHoursEnabled = hours.Enabled;
        // Existing rows are cleared first, so applying twice does not duplicate them.
        AllowedWindows.Clear();
        foreach (var window in hours.Windows)
        {
            // Each shared window is copied into a new editable row, so later edits do not touch
            // the hours object.
            AllowedWindows.Add(ToViewModel(window));
        }
    }

    public void ApplyAppRules(IReadOnlyList<AppRule>? rules)
    {
        AppRules.Clear();
        // A null list is treated as no rules.
        foreach (var rule in rules ?? Array.Empty<AppRule>())
        {
            var item = new AppRuleViewModel
            {
                ExecutableName = rule.ExecutableName,
                DisplayName = rule.DisplayName ?? string.Empty
            };

            foreach (var window in rule.Windows)
            {
                item.Windows.Add(ToViewModel(window));
            }

            // After the windows: a mode that works by windows adds a default one only when the rule has none.
            item.Mode = rule.Mode;

            AppRules.Add(item);
        }
    }

    /// <summary>Reads the Windows account's enabled flag again (the service disables it when time is up).</summary>
    public void RefreshSignInStatus()
    {
        // A null answer leaves the last known flag in place.
        if (LocalAccountGate.IsLogonAllowed(UserName) is bool allowed)
        {
            WindowsAccountEnabled = allowed;
        }
    }

    public void FillAllDays(int minutes)
    {
        FillWeekdays(minutes);
        FillWeekend(minutes);
    }

    /// <summary>Sunday to Thursday, the school week.</summary>
    public void FillWeekdays(int minutes)
    {
        Sunday = minutes;
        Monday = minutes;
        Tuesday = minutes;
        Wednesday = minutes;
        Thursday = minutes;
    }

    /// <summary>Friday and Saturday.</summary>
    public void FillWeekend(int minutes)
    {
        Friday = minutes;
        Saturday = minutes;
    }

    /// <summary>
    /// Returns a new object, so later changes to it do not flow back into the card.
    /// </summary>
    public WeekdayMinuteLimits ToWeekdayLimits() => new()
    {
        Sunday = Sunday,
        Monday = Monday,
        Tuesday = Tuesday,
        Wednesday = Wednesday,
        Thursday = Thursday,
        Friday = Friday,
        Saturday = Saturday
    };

    /// <summary>
    /// Windows are read again from the typed text, so an unreadable box is saved as the default
    /// time rather than failing.
    /// </summary>
    public AllowedHoursSettings ToAllowedHours() => new()
    {
        Enabled = AllowedHoursEnabled,
        Windows = AllowedWindows.Select(ToTimeWindow).ToList()
    };

    /// <summary>
    /// Names are trimmed, and a blank display name is stored as null rather than as an empty
    /// string.
    /// </summary>
    public List<AppRule> ToAppRules() => AppRules
        .Select(r => new AppRule
        {
            ExecutableName = r.ExecutableName.Trim(),
            DisplayName = string.IsNullOrWhiteSpace(r.DisplayName) ? null : r.DisplayName.Trim(),
            Mode = r.Mode,
            Windows = r.Windows.Select(ToTimeWindow).ToList()
        })
        .ToList();

    /// <summary>Sets a figure that today's limit or remaining minutes are worked out from.</summary>
    private void SetFigure<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
        // Only a real change raises the two derived properties; setting the same value again
        // raises nothing.
        if (Set(ref field, value, propertyName))
        {
            OnPropertyChanged(nameof(TodayLimitMinutes));
            OnPropertyChanged(nameof(RemainingMinutes));
        }
    }

    private static TimeWindowViewModel ToViewModel(TimeWindow window) => new()
    {
        Start = window.StartTime.ToString(@"hh\:mm"),
        End = window.EndTime.ToString(@"hh\:mm")
    };

    private static TimeWindow ToTimeWindow(TimeWindowViewModel window)
    {
        // Each end falls back on its own: "9:15" and "late" give 9:15 to 22:00, because an
        // unreadable end becomes 22:00 while the start keeps its parsed value.
        var start = ParseTime(window.Start, new TimeOnly(8, 0));
        var end = ParseTime(window.End, new TimeOnly(22, 0));
        // Only the hour and minute are kept, so seconds in the typed text are dropped.
        return new TimeWindow
        {
            StartHour = start.Hour,
            StartMinute = start.Minute,
            EndHour = end.Hour,
            EndMinute = end.Minute
        };
    }

    /// <summary>A typed time such as "17:30"; text that is not a time gives the fallback (the shared TimeWindow's default).</summary>
    private static TimeOnly ParseTime(string? text, TimeOnly fallback) =>
        TimeOnly.TryParse(text?.Trim(), out var parsed) ? parsed : fallback;
}
