// net48 build-time shim: the part of System.DateOnly that CalendarDates uses.
namespace System;

internal readonly struct DateOnly
{
    private readonly DateTime _date;

    /// <summary>
    /// Keeps only the date part, so the time of day never reaches ToString's format.
    /// </summary>
    private DateOnly(DateTime date) => _date = date.Date;

    public static DateOnly FromDateTime(DateTime dateTime) => new(dateTime);

    public string ToString(string format, IFormatProvider provider) => _date.ToString(format, provider);
}
