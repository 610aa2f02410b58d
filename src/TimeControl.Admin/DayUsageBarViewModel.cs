namespace TimeControl.Admin;

/// <summary>One day's bar on a person's "last 7 days" chart.</summary>
public sealed class DayUsageBarViewModel
{
    public string Label { get; init; } = string.Empty;

    public double Minutes { get; init; }

    /// <summary>
    /// Set by MainWindow.RefreshWeekBars: 2 for an empty day, otherwise between 6 and 80.
    /// </summary>
    public double BarHeight { get; init; }

    public double BarOpacity { get; init; }

    public string ToolTip { get; init; } = string.Empty;
}
