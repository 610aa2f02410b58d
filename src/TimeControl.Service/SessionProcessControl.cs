using System.Diagnostics;
using System.Runtime.InteropServices;
using TimeControl.Shared;

namespace TimeControl.Service;

/// <summary>
/// Kills game processes inside a user session far more thoroughly than WTSDisconnectSession / WTSLogoffSession do.
/// These WTS APIs only switch the session's desktop; a borderless/fullscreen game, a child engine/launcher process,
/// or a process that re-created its window can keep running in the user's session even though time ran out.
/// This instead force-terminates every process running in that session whose name or executable path matches a rule.
/// </summary>
internal static class SessionProcessControl
{
    /// <summary>
    /// Never terminate these - the user's shell / UI / notification surfaces and this program's own components
    /// need to stay alive.
    /// </summary>
    private static readonly HashSet<string> ProtectedProcessNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "TimeControl.Admin", "TimeControl.Service", "TimeControl.Notify", "TimeControl.Tray",
        "TimeControl.UninstallHelper",
        "explorer", "dwm", "csrss", "winlogon", "LogonUI", "sihost", "fontdrvhost", "RuntimeBroker",
        "ApplicationFrameHost", "SystemSettings", "ShellExperienceHost", "StartMenuExperienceHost",
        "SearchHost", "TextInputHost"
    };

    /// <param name="terminatedNames">Names of every matched process that was actually force-killed.</param>
    /// <returns>How many processes were force-killed (0 might just mean the process is already/not running).</returns>
    public static int TerminateMatchingInSession(int sessionId, AppRule rule, out List<string> terminatedNames)
    {
        // Assigned before anything else so the out list is set even on the early return.
        terminatedNames = new List<string>();
        var terminated = 0;
        Process[] all;
        try
        {
            all = Process.GetProcesses();
        }
        catch
        {
            // If the process list can't be read, nothing is killed and 0 is returned.
            return 0;
        }

        foreach (var proc in all)
        {
            try
            {
                // Only processes in the target session are considered. A process whose session
                // can't be read is skipped rather than killed.
                if (!TryGetSessionId(proc.Id, out var procSession) || procSession != sessionId)
                {
                    continue;
                }

                string? exePath = null;
                // MainModule throws for processes this service can't open. The rule then receives
                // a null path.
                try { exePath = proc.MainModule?.FileName; } catch { }

                // The protected list wins over any rule, so a rule naming explorer or a
                // TimeControl component can never kill it. ProcessName carries no ".exe", which is
                // why the entries have none.
                if (ProtectedProcessNames.Contains(proc.ProcessName))
                {
                    continue;
                }

                if (!rule.MatchesProcess(proc.ProcessName, exePath))
                {
                    continue;
                }

                // Kill the entire process tree, not just the root process, so launcher stubs, helper and
                // child processes go too. Falls back to a non-tree kill for processes whose tree can't be walked.
                try
                {
                    proc.Kill(entireProcessTree: true);
                    // The count and name list get one entry per matched root process, even when
                    // the tree kill ends several children with it.
                    terminated++;
                    terminatedNames.Add(proc.ProcessName);
                }
                catch
                {
                    try
                    {
                        proc.Kill();
                        terminated++;
                        terminatedNames.Add(proc.ProcessName);
                    }
                    catch
                    {
                        // Likely access denied (protected process) or it already exited between enumeration and now.
                    }
                }
            }
            catch
            {
                // Process may have exited or denied access to query it; skip quietly.
            }
            finally
            {
                // Every Process returned by GetProcesses is disposed, including the ones that were
                // skipped.
                proc.Dispose();
            }
        }

        return terminated;
    }

    [DllImport("kernel32.dll")]
    private static extern bool ProcessIdToSessionId(int dwProcessId, out int pSessionId);

    private static bool TryGetSessionId(int processId, out int sessionId)
    {
        return ProcessIdToSessionId(processId, out sessionId);
    }
}
