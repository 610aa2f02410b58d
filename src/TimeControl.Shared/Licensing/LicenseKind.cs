namespace TimeControl.Shared.Licensing;

public enum LicenseKind
{
    /// <summary>No valid license record: the trial was never started online, or the record failed its check.</summary>
    None,
    /// <summary>
    /// Started online, and fewer than TrialDays have passed.
    /// </summary>
    Trial,
    /// <summary>The trial's days are over, or a paid license is outside its dates or grace.</summary>
    Expired,
    /// <summary>
    /// Signed, bound to this machine, and within its dates and grace.
    /// </summary>
    Paid,
}
