/*
 * Holds one per-user executable rule and answers whether it matches a running process and whether
 * it blocks at a given local time. Each public method calls Normalize first, which trims the names
 * and gives window-based modes a default window when none exist.
 */
using System.Linq;

namespace TimeControl.Shared;

/// <summary>
/// Per-user app/site access rule (e.g. Kids Place blocked after 17:00, or WhatsApp only after homework).
/// </summary>
public sealed class AppRule
{
    public string ExecutableName { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public AppRuleMode Mode { get; set; }

    /// <summary>Allowed or blocked windows. Unused when the mode is always blocked.</summary>
    public List<TimeWindow> Windows { get; set; } = new();

    public string Label =>
        !string.IsNullOrWhiteSpace(DisplayName)
            ? DisplayName!.Trim()
            : ExecutableName.Trim();

    public void Normalize()
    {
        ExecutableName = (ExecutableName ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(DisplayName))
        {
            DisplayName = DisplayName.Trim();
        }

        Windows ??= new List<TimeWindow>();
        // A window-based mode with no windows gets one default TimeWindow, which is 08:00–22:00
        // from that class's defaults.
        if (Mode is AppRuleMode.BlockedDuringWindows or AppRuleMode.AllowedOnlyDuringWindows
            && Windows.Count == 0)
        {
            Windows.Add(new TimeWindow());
        }
    }

    public bool IsBlockedAt(DateTime localNow)
    {
        Normalize();
        // An empty executable name never blocks, whatever the mode.
        if (string.IsNullOrWhiteSpace(ExecutableName))
        {
            return false;
        }

        // An undefined enum value throws instead of quietly allowing or blocking.
        return Mode switch
        {
            AppRuleMode.AlwaysBlocked => true,
            AppRuleMode.BlockedDuringWindows => IsInAnyWindow(localNow),
            AppRuleMode.AllowedOnlyDuringWindows => !IsInAnyWindow(localNow),
            _ => throw new ArgumentOutOfRangeException(nameof(Mode), Mode, null)
        };
    }

    public bool MatchesProcess(string processName, string? fileNameOrPath)
    {
        Normalize();
        if (string.IsNullOrWhiteSpace(ExecutableName))
        {
            return false;
        }

        var rule = StripExe(ExecutableName);
        if (string.IsNullOrWhiteSpace(rule))
        {
            return false;
        }

        // The process name is compared after the same stripping, so the rule "Game.exe" matches
        // the process "game".
        if (string.Equals(StripExe(processName), rule, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(fileNameOrPath))
        {
            if (string.Equals(Path.GetFileNameWithoutExtension(fileNameOrPath), rule, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // This differs from the previous check for names with other dots: for a file "my.app",
            // that check compares "my" while this one compares "my.app".
            if (string.Equals(StripExe(Path.GetFileName(fileNameOrPath)), rule, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    public AppRule Clone()
    {
        Normalize();
        return new AppRule
        {
            ExecutableName = ExecutableName,
            DisplayName = DisplayName,
            Mode = Mode,
            Windows = Windows.Select(w => w.Clone()).ToList()
        };
    }

    /// <summary>
    /// Only the time of day is compared, so the date part of localNow is ignored.
    /// </summary>
    private bool IsInAnyWindow(DateTime localNow)
    {
        if (Windows.Count == 0)
        {
            return false;
        }

        var tod = localNow.TimeOfDay;
        return Windows.Any(w => w.Contains(tod));
    }

    /// <summary>
    /// Trims spaces and double quotes, then drops a trailing ".exe" in any case, so "\"Game.EXE\""
    /// becomes "Game".
    /// </summary>
    private static string StripExe(string value)
    {
        var v = value.Trim().Trim('"');
        if (v.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            v = v[..^4];
        }

        return v;
    }
}
