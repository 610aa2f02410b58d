/*
 * Models daily time-of-day windows and decides whether a local time falls inside any of them.
 * AllowedHoursSettings turns its legacy single start/end pair into a one-entry Windows list
 * through Normalize, which Summary, IsWithinAllowedWindow and Clone each call first. When Enabled
 * is false, every time counts as allowed.
 */
using System.Linq;

namespace TimeControl.Shared;

/// <summary>
/// Time-of-day window (e.g. 08:00–22:00). Overnight windows such as 22:00–06:00 are supported.
/// </summary>
public sealed class TimeWindow
{
    public int StartHour { get; set; } = 8;
    public int StartMinute { get; set; }
    public int EndHour { get; set; } = 22;
    public int EndMinute { get; set; }

    /// <summary>
    /// Hours and minutes outside 0–23 and 0–59 are pinned to the nearest bound before the time is
    /// built.
    /// </summary>
    public TimeSpan StartTime => new(ClampHour(StartHour), ClampMinute(StartMinute), 0);
    public TimeSpan EndTime => new(ClampHour(EndHour), ClampMinute(EndMinute), 0);

    public string Label => TimeDisplay.FormatRange(StartHour, StartMinute, EndHour, EndMinute);

    /// <summary>
    /// Start is inclusive and end is exclusive, and equal start and end make an empty window. When
    /// start is later than end the window wraps midnight: for 22:00–06:00, 23:30 and 05:00 are
    /// inside and 12:00 is not.
    /// </summary>
    public bool Contains(TimeSpan now)
    {
        var start = StartTime;
        var end = EndTime;
        if (start == end)
        {
            return false;
        }

        if (start < end)
        {
            return now >= start && now < end;
        }

        return now >= start || now < end;
    }

    public TimeWindow Clone() => new()
    {
        StartHour = StartHour,
        StartMinute = StartMinute,
        EndHour = EndHour,
        EndMinute = EndMinute
    };

    private static int ClampHour(int value) => Math.Clamp(value, 0, 23);
    private static int ClampMinute(int value) => Math.Clamp(value, 0, 59);
}

public sealed class AllowedHoursSettings
{
    public bool Enabled { get; set; }

    /// <summary>Legacy single window, used to seed <see cref="Windows"/> when it is empty.</summary>
    public int StartHour { get; set; } = 8;
    public int StartMinute { get; set; }
    public int EndHour { get; set; } = 22;
    public int EndMinute { get; set; }

    /// <summary>All allowed windows. When empty, uses Start/End (legacy).</summary>
    public List<TimeWindow> Windows { get; set; } = new();

    public string Summary
    {
        get
        {
            // Normalize is called even from this getter, so reading Summary can add the legacy
            // window to Windows.
            Normalize();
            if (!Enabled)
            {
                return TimeControl.Shared.Localization.UiText.Get("NoBlackout");
            }

            if (Windows.Count == 0)
            {
                return TimeControl.Shared.Localization.UiText.Get("BlackoutAllDay");
            }

            return string.Join(", ", Windows.Select(w => w.Label));
        }
    }

    public bool IsWithinAllowedWindow(DateTime localNow)
    {
        Normalize();
        if (!Enabled)
        {
            return true;
        }

        if (Windows.Count == 0)
        {
            return false;
        }

        var now = localNow.TimeOfDay;
        return Windows.Any(w => w.Contains(now));
    }

    /// <summary>
    /// Windows is filled only when it is empty, by copying the legacy fields into one window. An
    /// existing list is left untouched, so later edits to the legacy fields have no effect on it.
    /// </summary>
    public void Normalize()
    {
        if (Windows.Count > 0)
        {
            return;
        }

        Windows.Add(new TimeWindow
        {
            StartHour = StartHour,
            StartMinute = StartMinute,
            EndHour = EndHour,
            EndMinute = EndMinute
        });
    }

    public AllowedHoursSettings Clone()
    {
        // Normalizing first means the copy always carries at least one window, and each window is
        // cloned separately.
        Normalize();
        return new AllowedHoursSettings
        {
            Enabled = Enabled,
            StartHour = StartHour,
            StartMinute = StartMinute,
            EndHour = EndHour,
            EndMinute = EndMinute,
            Windows = Windows.Select(w => w.Clone()).ToList()
        };
    }
}
