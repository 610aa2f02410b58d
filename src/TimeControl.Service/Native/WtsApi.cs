/*
 * Declares the Windows Terminal Services calls the service uses to enumerate sessions, read
 * session details, disconnect or log off a session, and get a session's user token. Passing
 * IntPtr.Zero as the server handle targets the local machine. The two query helpers wrap
 * WTSQuerySessionInformation, and each releases the native buffer with WTSFreeMemory once it has
 * been read.
 */
using System.Runtime.InteropServices;

namespace TimeControl.Service.Native;

internal static class WtsApi
{
    /// <summary>
    /// Connection states in WTS_CONNECTSTATE_CLASS order; StateName turns them into text.
    /// </summary>
    public const int WTSActive = 0;
    public const int WTSConnected = 1;
    public const int WTSConnectQuery = 2;
    public const int WTSShadow = 3;
    public const int WTSDisconnected = 4;
    public const int WTSIdle = 5;
    public const int WTSListen = 6;
    public const int WTSReset = 7;
    public const int WTSDown = 8;
    public const int WTSInit = 9;

    /// <summary>
    /// WTS_INFO_CLASS values passed as the infoClass argument of WTSQuerySessionInformation.
    /// </summary>
    public const int WTSUserName = 5;
    public const int WTSDomainName = 7;
    public const int WTSConnectState = 8;

    /// <summary>
    /// On success, ppSessionInfo points to pCount WTS_SESSION_INFO entries. The caller must free
    /// this block with WTSFreeMemory.
    /// </summary>
    [DllImport("wtsapi32.dll", EntryPoint = "WTSEnumerateSessionsW", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool WTSEnumerateSessions(
        IntPtr hServer, int Reserved, int Version, out IntPtr ppSessionInfo, out int pCount);

    [DllImport("wtsapi32.dll", EntryPoint = "WTSFreeMemory")]
    public static extern void WTSFreeMemory(IntPtr pMemory);

    [DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationW", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool WTSQuerySessionInformation(
        IntPtr hServer, int sessionId, int wtsInfoClass, out IntPtr ppBuffer, out int pBytesReturned);

    [DllImport("wtsapi32.dll", EntryPoint = "WTSDisconnectSession", SetLastError = true)]
    public static extern bool WTSDisconnectSession(IntPtr hServer, int sessionId, bool bWait);

    [DllImport("wtsapi32.dll", EntryPoint = "WTSLogoffSession", SetLastError = true)]
    public static extern bool WTSLogoffSession(IntPtr hServer, int sessionId, bool bWait);

    [DllImport("wtsapi32.dll", EntryPoint = "WTSQueryUserToken", SetLastError = true)]
    public static extern bool WTSQueryUserToken(int sessionId, out IntPtr phToken);

    public static string? QuerySessionString(int sessionId, int infoClass)
    {
        // Returns null when the query fails, so callers can treat a missing name as absent.
        if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, infoClass, out var buffer, out _))
        {
            return null;
        }

        try
        {
            // The try/finally frees the native buffer even if marshaling throws.
            return Marshal.PtrToStringUni(buffer);
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }

    public static int? QueryConnectState(int sessionId)
    {
        // Also returns null for a null buffer or fewer than four returned bytes, so ReadInt32
        // never reads past the returned data.
        if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, WTSConnectState, out var buffer, out var bytes) || buffer == IntPtr.Zero || bytes < sizeof(int))
        {
            return null;
        }

        try
        {
            return Marshal.ReadInt32(buffer);
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }

    /// <summary>
    /// Values with no matching constant become a label such as "Unknown(12)" rather than an
    /// exception.
    /// </summary>
    public static string StateName(int state) => state switch
    {
        WTSActive => "Active",
        WTSConnected => "Connected",
        WTSConnectQuery => "ConnectQuery",
        WTSShadow => "Shadow",
        WTSDisconnected => "Disconnected",
        WTSIdle => "Idle",
        WTSListen => "Listen",
        WTSReset => "Reset",
        WTSDown => "Down",
        WTSInit => "Init",
        _ => $"Unknown({state})"
    };

    /// <summary>
    /// Field order and types must match the native layout. Marshal.SizeOf of this struct is the
    /// stride used to walk the enumerated array.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WTS_SESSION_INFO
    {
        public int SessionId;
        public IntPtr pWinStationName;
        public int State;
    }
}
