namespace TimeControl.Admin;

/// <summary>An editable time-of-day window; the text boxes bind Start and End as typed, read as times on save.</summary>
public sealed class TimeWindowViewModel : ViewModelBase
{
    // Same default as the shared TimeWindow: 8:00 to 22:00.
    private string _start = "08:00";
    private string _end = "22:00";

    /// <summary>
    /// Held as raw text so a half-typed entry still binds. Text that does not parse is replaced by
    /// the 8:00 or 22:00 default on save.
    /// </summary>
    public string Start
    {
        get => _start;
        set => Set(ref _start, value);
    }

    public string End
    {
        get => _end;
        set => Set(ref _end, value);
    }
}
