using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using TimeControl.Service.Native;

namespace TimeControl.Service;

internal static class SessionProcessLauncher
{
    [DllImport("kernel32.dll")]
    private static extern bool ProcessIdToSessionId(int dwProcessId, out int pSessionId);

    /// <summary>
    /// Launches an executable directly inside the target user session using that session's own token,
    /// bypassing explorer.exe entirely (WTS shell requests can be ignored during fullscreen/borderless play).
    /// </summary>
    public static bool TryLaunchInSession(int sessionId, string exePath, string? arguments, out string? error)
    {
        error = null;
        if (!File.Exists(exePath))
        {
            error = $"Executable not found: {exePath}";
            return false;
        }

        // WTSQueryUserToken works only for a caller running as LocalSystem, and only for a session
        // with a signed-in user.
        if (!WtsApi.WTSQueryUserToken(sessionId, out var sessionToken))
        {
            error = $"WTSQueryUserToken failed: {Marshal.GetLastWin32Error()}";
            return false;
        }

        // These start at zero so the finally block can tell which handles were actually opened.
        var dupToken = IntPtr.Zero;
        IntPtr envBlock = IntPtr.Zero;
        AdvApi.PROCESS_INFORMATION pi = default;
        try
        {
            // TOKEN_ASSIGN_PRIMARY | TOKEN_DUPLICATE | TOKEN_QUERY | TOKEN_ADJUST_DEFAULT | TOKEN_ADJUST_SESSIONID
            const uint tokenAccess = 0x0000018B;
            // CreateProcessAsUser needs a primary token, so the session token is duplicated as one
            // with the listed rights.
            if (!AdvApi.DuplicateTokenEx(sessionToken, tokenAccess, IntPtr.Zero,
                    AdvApi.SECURITY_IMPERSONATION_LEVEL.SecurityImpersonation,
                    AdvApi.TOKEN_TYPE.TokenPrimary, out dupToken))
            {
                error = $"DuplicateTokenEx failed: {Marshal.GetLastWin32Error()}";
                return false;
            }

            // Gives the child the user's own environment variables instead of the service's.
            AdvApi.CreateEnvironmentBlock(out envBlock, dupToken, false);

            // Pinning winsta0\default puts the window on the user's interactive desktop.
            var si = new AdvApi.STARTUPINFO
            {
                cb = Marshal.SizeOf<AdvApi.STARTUPINFO>(),
                lpDesktop = @"winsta0\default"
            };

            // The path is quoted so folders with spaces are not split. Arguments are appended
            // unchanged, e.g. C:\Program Files\A.exe with -x becomes "C:\Program Files\A.exe" -x.
            // A StringBuilder is used because CreateProcessW may write into the command-line
            // buffer.
            var cmdLine = new StringBuilder(string.IsNullOrWhiteSpace(arguments) ? $"\"{exePath}\"" : $"\"{exePath}\" {arguments}");

            // Required because CreateEnvironmentBlock produces a Unicode block.
            const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
            const uint NORMAL_PRIORITY_CLASS = 0x00000020;
            var flags = CREATE_UNICODE_ENVIRONMENT | NORMAL_PRIORITY_CLASS;

            if (!AdvApi.CreateProcessAsUser(dupToken, null, cmdLine, IntPtr.Zero, IntPtr.Zero,
                    false, flags, envBlock, Path.GetDirectoryName(exePath), ref si, out pi))
            {
                error = $"CreateProcessAsUser failed: {Marshal.GetLastWin32Error()}";
                return false;
            }

            return true;
        }
        finally
        {
            // The launched process keeps running after its handles are closed, so they are
            // released on every path.
            if (pi.hThread != IntPtr.Zero) { AdvApi.CloseHandle(pi.hThread); }
            if (pi.hProcess != IntPtr.Zero) { AdvApi.CloseHandle(pi.hProcess); }
            if (envBlock != IntPtr.Zero) { AdvApi.DestroyEnvironmentBlock(envBlock); }
            if (dupToken != IntPtr.Zero) { AdvApi.CloseHandle(dupToken); }
            // The session token was opened before the try, so it is closed even when duplication
            // fails.
            AdvApi.CloseHandle(sessionToken);
        }
    }

    /// <summary>
    /// Locates a companion executable that ships alongside <see cref="AppContext.BaseDirectory"/>.
    /// The installed layout keeps everything in a single folder, while local non-installer layouts keep
    /// each project under its own sibling folder (e.g. <c>bin/Debug/net8.0-windows/../TimeControl.Notify/bin/.../</c>).
    /// This probes all known layouts instead of assuming the single-folder one.
    /// </summary>
    public static string? FindCompanionExecutable(string fileName)
    {
        var baseDir = AppContext.BaseDirectory;
        // The installed single-folder layout is probed first. For a build output four levels deep,
        // the other candidates climb back to the shared parent and descend into the sibling
        // project's Debug, then Release, output.
        var candidates = new[]
        {
            Path.Combine(baseDir, fileName),
            Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", Path.GetFileNameWithoutExtension(fileName), "bin", "Debug", "net8.0-windows", fileName)),
            Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", Path.GetFileNameWithoutExtension(fileName), "bin", "Release", "net8.0-windows", fileName)),
        };

        return candidates.FirstOrDefault(File.Exists);
    }

    public static string? FindNotifyExecutable() => FindCompanionExecutable("TimeControl.Notify.exe");

    public static string? FindTrayExecutable() => FindCompanionExecutable("TimeControl.Tray.exe");

    /// <summary>Returns true if a copy of the given exe name is already running inside the given session.</summary>
    public static bool IsProcessRunningInSession(string processName, int sessionId)
    {
        try
        {
            // Takes a name without ".exe". A match counts only when its session is readable and
            // equals sessionId.
            foreach (var proc in Process.GetProcessesByName(processName))
            {
                if (TryGetSessionId(proc.Id, out var procSession) && procSession == sessionId)
                {
                    return true;
                }
            }
        }
        catch
        {
            // Access denied or the process list changed mid-enumeration; treat as not running and let the caller decide.
        }

        return false;
    }

    public static bool IsNotifyRunningInSession(int sessionId) => IsProcessRunningInSession("TimeControl.Notify", sessionId);

    public static bool IsTrayRunningInSession(int sessionId) => IsProcessRunningInSession("TimeControl.Tray", sessionId);

    private static bool TryGetSessionId(int processId, out int sessionId)
    {
        return ProcessIdToSessionId(processId, out sessionId);
    }
}
