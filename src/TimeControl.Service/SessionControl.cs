using TimeControl.Service.Native;

namespace TimeControl.Service;

internal static class SessionControl
{
    public static bool LockSession(int sessionId)
    {
        // WTSDisconnectSession: immediately switches to the logon (Winlogon) desktop without ending the user session.
        return WtsApi.WTSDisconnectSession(IntPtr.Zero, sessionId, false);
    }

    public static bool LogoffSession(int sessionId)
    {
        // Passing false makes the call return without waiting for the logoff to finish.
        return WtsApi.WTSLogoffSession(IntPtr.Zero, sessionId, false);
    }
}
