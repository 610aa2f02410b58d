/*
 * Shape of one status snapshot: last tick time as UTC and local strings, a message, and one entry
 * per session with user name, state and whether its time is counting.
 */
namespace TimeControl.Shared;

/// <summary>status.json: written by the service every tick, read by Admin.</summary>
public sealed class ServiceStatus
{
    public string LastTickUtc { get; set; } = string.Empty;
    public string LastTickLocal { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public List<SessionStatusEntry> Sessions { get; set; } = new();
}

public sealed class SessionStatusEntry
{
    public int SessionId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
    public bool IsCounting { get; set; }
}
