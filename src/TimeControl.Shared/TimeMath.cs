namespace TimeControl.Shared;

public static class TimeMath
{
    /// <summary>The last minutes of the day's allowance, when the Notify countdown (300 s by default) is shown.</summary>
    public const double WarningWindowMinutes = 5;

    /// <summary>
    /// Never negative: limit 60, bonus 15 and used 80 give 0, not -5.
    /// </summary>
    public static double RemainingMinutes(int limitMinutes, double usedMinutes, double bonusMinutes) =>
        Math.Max(0, limitMinutes + bonusMinutes - usedMinutes);

    public static bool IsExhausted(double remainingMinutes) => remainingMinutes <= 0;

    /// <summary>
    /// Excludes 0, so an exhausted allowance is never also in the warning window.
    /// </summary>
    public static bool IsInWarningWindow(double remainingMinutes) =>
        remainingMinutes > 0 && remainingMinutes <= WarningWindowMinutes;
}
