/*
 * Names four possible results for handling one remote command.
 */
namespace TimeControl.Shared.Remote;

public enum RemoteCommandOutcome
{
    Apply,
    Reject,
    Replay,
    BadSignature,
}
