/*
 * Runs the service's enforcement worker, license service, session enumeration and control, and
 * in-session process termination and launching against the users and sessions files in the
 * per-test folder that TestData prepares. Each test writes those text files, calls the service
 * code, then checks both the return values and the file contents afterwards. Processes a test
 * starts are collected in _started, so Dispose can kill any still running before the base class
 * deletes the folder that holds their executables.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging.Abstractions;
using TimeControl.Service;
using TimeControl.Shared;
using TimeControl.Shared.Licensing;

namespace TimeControl.Tests;

/// <summary>The service's parts through the sessions stand-in.</summary>
public sealed class ServiceTests : TestData
{
    /// <summary>
    /// Tests add every process they start here, including ones they only found by name, so a failed
    /// assertion does not leave them running.
    /// </summary>
    private readonly List<Process> _started = new();

    [Fact]
    public async Task Enforcement_pauses_behind_the_license_check_and_reports_sessions()
    {
        WriteUsers("alice enabled", "bob enabled");
        Sessions("2 alice Active", "3 bob Disconnected");
        // Alice gets a daily limit of zero minutes. The asserts below then check that the users
        // and sessions files are byte-for-byte unchanged, so nothing was disabled or logged off
        // while enforcement was paused.
        Limit(new UserLimitSettings { UserName = "alice", Enabled = true, DailyLimitMinutes = 0 });

        var worker = new EnforcementWorker(NullLogger<EnforcementWorker>.Instance);
        await worker.StartAsync(CancellationToken.None);
        ServiceStatus? status = null;
        // Polls at 100 ms for up to about 10 s until the status message starts with "Licen".
        // Status stays null while the status file does not exist, and the `!= true` keeps the loop
        // going in that case.
        for (var i = 0; i < 100 && status?.Message.StartsWith("Licen") != true; i++)
        {
            await Task.Delay(100);
            status = File.Exists(StoragePaths.StatusFile) ? JsonFileStore.Read(StoragePaths.StatusFile, () => new ServiceStatus()) : null;
        }
        await worker.StopAsync(CancellationToken.None);

        Assert.Contains("Enforcement paused", status!.Message);
        Assert.Equal(new[] { "alice:Active", "bob:Disconnected" }, status.Sessions.Select(s => $"{s.UserName}:{s.State}"));
        Assert.Equal("alice enabled\nbob enabled\n", ReadUsers());
        Assert.Equal("2 alice Active\n3 bob Disconnected\n", File.ReadAllText(SessionsFile));
    }

    [Fact]
    public async Task License_is_refused_without_a_valid_record()
    {
        var service = new LicenseService();
        Assert.Equal(LicenseKind.None, service.GetState().Kind);
        // The refresh goes to the BaseUrl that TestData writes into the activation config. The
        // state must still be None afterwards, with no license file written.
        await service.RefreshOnlineAsync();
        Assert.Equal(LicenseKind.None, service.GetState().Kind);
        Assert.False(File.Exists(StoragePaths.LicenseFile));

        var record = new LicenseRecord { ServerTrialStartedUtc = DateTimeOffset.UtcNow.AddDays(-4).ToString("o") };
        // The integrity value is computed over the finished record before it is written. A trial
        // started four days ago therefore reads as Expired rather than as a damaged record.
        record.Integrity = LicenseCrypto.ComputeIntegrity(record);
        JsonFileStore.Write(StoragePaths.LicenseFile, record);
        Assert.Equal(LicenseKind.Expired, service.GetState().Kind);
        Assert.False(service.GetState().IsOperational);

        // The start time changes but Integrity keeps the value computed for the old record, so the
        // state reads None instead of a fresh trial.
        record.ServerTrialStartedUtc = DateTimeOffset.UtcNow.ToString("o");
        JsonFileStore.Write(StoragePaths.LicenseFile, record);
        Assert.Equal(LicenseKind.None, service.GetState().Kind);
    }

    [Fact]
    public void Sessions_enumerate_lock_and_log_off()
    {
        // Each line is "id user state". The session-0 entry and the unparsable line are left out.
        // Connected counts as active and Disconnected does not, as the expected strings show.
        Sessions("0 services Active", "2 alice Active", "not a session", "3 bob Connected", "4 carol Disconnected");
        Assert.Equal(new[] { "2 alice True", "3 bob True", "4 carol False" },
            SessionEnumerator.GetInteractiveSessions().Select(s => $"{s.SessionId} {s.UserName} {s.IsActive}"));

        Assert.True(SessionControl.LockSession(2));
        Assert.True(SessionControl.LogoffSession(3));
        Assert.False(SessionControl.LockSession(9));
        // Locking session 2 rewrote its state to Disconnected and logging off 3 removed its line.
        // The call for the unknown session 9 returned false and changed nothing.
        Assert.Equal("0 services Active\n2 alice Disconnected\n4 carol Disconnected\n", File.ReadAllText(SessionsFile));

        File.Delete(SessionsFile);
        // A missing sessions file yields an empty list rather than an exception.
        Assert.Empty(SessionEnumerator.GetInteractiveSessions());
    }

    /// <summary>
    /// Copies /bin/sleep under a new name, so the started process carries that name and ends by
    /// itself after the seconds passed as its argument.
    /// </summary>
    private string Program(string name)
    {
        var path = Path.Combine(Root, name);
        File.Copy("/bin/sleep", path);
        return path;
    }

    [Fact]
    public void Blocked_app_is_closed_in_its_session_and_protected_names_are_spared()
    {
        // Only session 5 is listed, owned by the user running the test, who also owns the
        // processes started below.
        Sessions($"5 {Environment.UserName} Active");
        var game = Process.Start(Program("tcgame"), "60");
        var shell = Process.Start(Program("explorer"), "60");
        _started.AddRange(new[] { game, shell });

        // Session 6 is not listed, so nothing is killed there. The rule's "tcgame.exe" then
        // matches the process named "tcgame" in session 5.
        Assert.Equal(0, SessionProcessControl.TerminateMatchingInSession(6, new AppRule { ExecutableName = "tcgame.exe" }, out _));
        Assert.Equal(1, SessionProcessControl.TerminateMatchingInSession(5, new AppRule { ExecutableName = "tcgame.exe" }, out var names));
        Assert.Equal(new[] { "tcgame" }, names);
        Assert.True(game.WaitForExit(5000));
        // A rule naming "explorer" kills nothing and the shell keeps running, because that name is
        // spared.
        Assert.Equal(0, SessionProcessControl.TerminateMatchingInSession(5, new AppRule { ExecutableName = "explorer" }, out _));
        Assert.False(shell.HasExited);
    }

    [Fact]
    public void Program_is_launched_in_a_session_and_found_there()
    {
        Sessions($"5 {Environment.UserName} Active");
        var exe = Program("tcnotify");
        // Session 7 is not in the sessions file, so the launch fails.
        Assert.False(SessionProcessLauncher.TryLaunchInSession(7, exe, "60", out _));
        Assert.True(SessionProcessLauncher.TryLaunchInSession(5, exe, "60", out var error), error);
        var found = false;
        // Polls for up to about 5 s, because the launched process may not be visible immediately.
        for (var i = 0; i < 50 && !found; i++)
        {
            Thread.Sleep(100);
            found = SessionProcessLauncher.IsProcessRunningInSession("tcnotify", 5);
        }
        _started.AddRange(Process.GetProcessesByName("tcnotify"));

        Assert.True(found);
        // The same process is not reported for session 6.
        Assert.False(SessionProcessLauncher.IsProcessRunningInSession("tcnotify", 6));
    }

    public override void Dispose()
    {
        // Only processes that have not exited are killed. This happens before base.Dispose deletes
        // the folder holding their copied executables.
        foreach (var p in _started.Where(p => !p.HasExited))
            p.Kill();
        base.Dispose();
    }
}
