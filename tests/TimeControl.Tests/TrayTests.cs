/*
 * Starts the built net48 tray under Mono inside xvfb-run, after giving the current user a limit,
 * today's usage and a bonus override. The test passes if the process is still running after six
 * seconds. Stderr is collected so that an early exit reports its code and output, and the whole
 * process tree is killed at the end.
 */
using System.Diagnostics;
using TimeControl.Shared;
using TimeControl.Shared.Remote;

namespace TimeControl.Tests;

/// <summary>The net48 tray, started as a user would here: under Mono in Xvfb, limiting the user who runs it.</summary>
public sealed class TrayTests : TestData
{
    [Fact]
    public void Tray_starts_under_mono_and_keeps_running()
    {
        var user = Environment.UserName;
        var today = CalendarDates.TodayKey();
        Limit(new UserLimitSettings
        {
            UserName = user, Enabled = true, DailyLimitMinutes = 90,
            AllowedHours = new AllowedHoursSettings { Enabled = true, Windows = { new TimeWindow { StartHour = 8, EndHour = 22 } } },
        });
        // 30 of 90 minutes used plus a 15-minute bonus for today gives 75 remaining by TimeMath's
        // formula.
        new UsageStore().Save(new UsageState { Date = today, Users = { new UserUsageEntry { UserName = user, MinutesUsed = 30 } } });
        RemoteOverrideStore.Save(new RemoteOverrideState { Users = { new RemoteUserOverride { UserName = user, BonusMinutes = 15, BonusDate = today } } });

        // artifacts/TimeControl.Tests/bin/<Configuration>/net8.0/ -> artifacts/TimeControl.Tray/bin/<Configuration>/net48/
        var baseDir = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var exe = Path.GetFullPath(Path.Combine(baseDir.FullName, "..", "..", "..", "..",
            "TimeControl.Tray", "bin", baseDir.Parent!.Name, "net48", "TimeControl.Tray.exe"));
        Assert.True(File.Exists(exe), exe);

        var start = new ProcessStartInfo("xvfb-run", $"-a mono \"{exe}\"") { RedirectStandardError = true };
        using var tray = Process.Start(start)!;
        var errors = new System.Text.StringBuilder();
        // Lines arrive on another thread, so appends and the final read share a lock.
        tray.ErrorDataReceived += (_, e) => { lock (errors) errors.AppendLine(e.Data); };
        tray.BeginErrorReadLine();
        try
        {
            if (tray.WaitForExit(TimeSpan.FromSeconds(6)))
            {
                tray.WaitForExit(); // the rest of stderr
                lock (errors) Assert.Fail($"tray exited ({tray.ExitCode}): {errors}");
            }
        }
        finally
        {
            // xvfb-run starts mono and an X server as children, so the whole tree is killed. The
            // wait lets them end before base.Dispose deletes the folder.
            if (!tray.HasExited) tray.Kill(entireProcessTree: true);
            tray.WaitForExit();
        }
    }
}
