/*
 * Formats an hour and minute as 12-hour clock text with a localized AM/PM word, clamping values
 * out of range.
 */
using TimeControl.Shared.Localization;

namespace TimeControl.Shared;

public static class TimeDisplay
{
    /// <summary>"8:00 AM – 12:00 PM" in the UI language.</summary>
    public static string FormatRange(int startHour, int startMinute, int endHour, int endMinute) =>
        $"{Format(startHour, startMinute)} – {Format(endHour, endMinute)}";

    private static string Format(int hour, int minute)
    {
        var h = Math.Clamp(hour, 0, 23);
        // Hour 0 gives 12 AM, 12 gives 12 PM and 13 gives 1 PM; hour 25 is clamped to 23 and gives
        // 11 PM.
        var h12 = h % 12 == 0 ? 12 : h % 12;
        return $"{h12}:{Math.Clamp(minute, 0, 59):00} {UiText.Get(h < 12 ? "Am" : "Pm")}";
    }
}
