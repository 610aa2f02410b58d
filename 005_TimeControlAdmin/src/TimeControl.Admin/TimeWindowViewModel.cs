namespace TimeControl.Admin;

/// <summary>An editable time-of-day window; the text boxes bind Start and End as typed times.</summary>
public sealed class TimeWindowViewModel : ViewModelBase
{
    // Same default as the shared TimeWindow: 8:00 to 22:00.
    private TimeOnly _start = new(8, 0);
    private TimeOnly _end = new(22, 0);

    public TimeOnly Start
    {
        get => _start;
        set => Set(ref _start, value);
    }

    public TimeOnly End
    {
        get => _end;
        set => Set(ref _end, value);
    }
}
