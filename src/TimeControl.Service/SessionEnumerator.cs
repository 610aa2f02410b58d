/*
 * Lists user sessions on the local machine by enumerating WTS sessions. It skips session 0 and any
 * session without a user name, and returns each remaining session with its trimmed user name,
 * connect state and an active flag. The native array is freed in a finally block.
 */
using System.Runtime.InteropServices;
using TimeControl.Service.Native;

namespace TimeControl.Service;

internal sealed record UserSession(int SessionId, string UserName, int State, bool IsActive);

internal static class SessionEnumerator
{
    public static IReadOnlyList<UserSession> GetInteractiveSessions()
    {
        var sessions = new List<UserSession>();
        if (!WtsApi.WTSEnumerateSessions(IntPtr.Zero, 0, 1, out var pInfo, out var count))
        {
            // If enumeration fails, an empty list is returned rather than an exception.
            return sessions;
        }

        try
        {
            var size = Marshal.SizeOf<WtsApi.WTS_SESSION_INFO>();
            for (var i = 0; i < count; i++)
            {
                var ptr = IntPtr.Add(pInfo, i * size);
                var si = Marshal.PtrToStructure<WtsApi.WTS_SESSION_INFO>(ptr);
                if (si.SessionId == 0)
                {
                    continue;
                }

                var user = WtsApi.QuerySessionString(si.SessionId, WtsApi.WTSUserName);
                if (string.IsNullOrWhiteSpace(user))
                {
                    continue;
                }

                // A fresh per-session query takes precedence, and the enumerated State is the
                // fallback if it fails.
                var state = WtsApi.QueryConnectState(si.SessionId) ?? si.State;
                // Both Active and Connected count as active.
                var active = state is WtsApi.WTSActive or WtsApi.WTSConnected;
                sessions.Add(new UserSession(si.SessionId, user.Trim(), state, active));
            }
        }
        finally
        {
            WtsApi.WTSFreeMemory(pInfo);
        }

        return sessions;
    }
}
