/*
 * Tests the uninstall helper and the shared library. The shared-library tests cover usage-day
 * rollover and history, time arithmetic, settings fallback on corrupt JSON, allowed-hours windows
 * and app rules, clock-guard tamper detection, and remote command verification and override dates.
 * Classes deriving from TestData read and write files under a temporary data folder. RuleTests and
 * RemoteRuleTests work only on in-memory values. Two non-public static methods, the helper's Main
 * and ClockGuard.ComputeIntegrity, are called through reflection.
 */
using System.Reflection;
using TimeControl.Shared;
using TimeControl.Shared.Remote;

namespace TimeControl.Tests;

public sealed class UninstallHelperTests : TestData
{
    /// <summary>
    /// Calls the helper's non-public static Main with the given arguments and captures everything
    /// it writes to the console. Console.Out is restored in finally, so later tests write to the
    /// real console even when Main throws.
    /// </summary>
    private static (int Exit, string Output) RunHelper(params string[] args)
    {
        var main = typeof(TimeControl.UninstallHelper.Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
        var output = new StringWriter();
        var previous = Console.Out;
        Console.SetOut(output);
        try { return ((int)main.Invoke(null, new object[] { args })!, output.ToString()); }
        finally { Console.SetOut(previous); }
    }

    [Fact]
    public void Recover_reenables_disabled_limited_users_skips_protected_and_fails_on_unknown()
    {
        // Users file lines are "name state" with an optional full name. Alice is disabled and
        // limited, Administrator is limited but protected, and bob is not limited.
        WriteUsers("Administrator enabled", "alice disabled Alice", "bob enabled");
        Limit(new UserLimitSettings { UserName = "alice", Enabled = true }, new UserLimitSettings { UserName = "Administrator", Enabled = true });

        var (exit, output) = RunHelper("--recover");
        Assert.Equal(0, exit);
        Assert.Contains("Re-enabled: alice", output);
        Assert.Contains("Skipped protected: Administrator", output);
        // Alice's line is rewritten to enabled and keeps her full name "Alice".
        Assert.Contains("alice enabled Alice", ReadUsers());

        // "ghost" is marked disabled but does not exist in the users file. --all therefore still
        // reports the ACL step, then fails on ghost and exits with 1.
        DisabledAccountStore.MarkDisabled("ghost");
        (exit, output) = RunHelper("--all");
        Assert.Equal(1, exit);
        Assert.Contains("Secured ACLs on", output);
        Assert.Contains("Failed: ghost: User not found.", output);
    }
}

public sealed class UsageTests : TestData
{
    [Fact]
    public void New_day_starts_at_zero_and_keeps_the_old_day_in_history()
    {
        var yesterday = CalendarDates.KeyFrom(DateTime.Today.AddDays(-1));
        // Yesterday's file holds 40 minutes for "Alice" with a capital A.
        JsonFileStore.Write(StoragePaths.UsageFile, new UsageState { Date = yesterday, Users = { new UserUsageEntry { UserName = "Alice", MinutesUsed = 40 } } });

        var store = new UsageStore();
        // Loading on a later day rolls the state over to today. The lowercase "alice" lookup then
        // finds 0, so user names are matched case-insensitively.
        var today = store.Load();
        Assert.Equal(CalendarDates.TodayKey(), today.Date);
        Assert.Equal(0, store.GetMinutesUsed(today, "alice"));

        // Returns seven days, oldest first. Index 6 is today with the 12.5 passed in, index 5 is
        // yesterday with the 40 carried into history by the rollover, and index 0, six days ago,
        // has no record and reads 0.
        var week = new UsageHistoryStore().GetRecentDays("ALICE", 12.5, 7);
        Assert.Equal(7, week.Count);
        Assert.Equal((CalendarDates.TodayKey(), 12.5), (week[6].DateKey, week[6].Minutes));
        Assert.Equal((yesterday, 40.0), (week[5].DateKey, week[5].Minutes));
        Assert.Equal(0, week[0].Minutes);
    }

    [Fact]
    public void A_date_ahead_of_the_clock_is_not_a_new_day()
    {
        var tomorrow = CalendarDates.KeyFrom(DateTime.Today.AddDays(1));
        // A stored date later than today is not treated as a new day, so the 40 minutes survive
        // the load.
        JsonFileStore.Write(StoragePaths.UsageFile, new UsageState { Date = tomorrow, Users = { new UserUsageEntry { UserName = "alice", MinutesUsed = 40 } } });
        var store = new UsageStore();
        Assert.Equal(40, store.GetMinutesUsed(store.Load(), "alice"));
    }

    [Fact]
    public void TimeMath_adds_bonus_and_bounds_the_warning_window()
    {
        // 60 limit plus 15 bonus minus 50 used gives 25. In the next line, 60 minus 90 is clamped
        // to 0 rather than going negative.
        Assert.Equal(25, TimeMath.RemainingMinutes(60, 50, 15));
        Assert.Equal(0, TimeMath.RemainingMinutes(60, 90, 0));
        Assert.True(TimeMath.IsExhausted(0));
        Assert.False(TimeMath.IsExhausted(0.5));
        // The warning window is above 0 up to and including 5 minutes. At 0 the time counts as
        // exhausted instead.
        Assert.True(TimeMath.IsInWarningWindow(5));
        Assert.False(TimeMath.IsInWarningWindow(5.1));
        Assert.False(TimeMath.IsInWarningWindow(0));
    }

    [Fact]
    public void Corrupt_json_file_is_replaced_by_the_default()
    {
        // The three inputs are not JSON, truncated JSON and NUL bytes. Each load returns the
        // default settings with no users rather than throwing.
        foreach (var garbage in new[] { "xyz", "{ \"users\": [", "\0\0\0" })
        {
            File.WriteAllText(StoragePaths.SettingsFile, garbage);
            Assert.Empty(new SettingsStore().Load().Users);
        }
    }
}

public sealed class RuleTests
{
    /// <summary>
    /// Today's date at the given local hour and minute.
    /// </summary>
    private static DateTime At(int hour, int minute = 0) => DateTime.Today.AddHours(hour).AddMinutes(minute);

    [Fact]
    public void Allowed_hours_windows()
    {
        // A window from 22 to 6 wraps past midnight: 23:00 and 5:59 fall inside, while 6:00 is
        // outside because the end hour is exclusive.
        var overnight = new AllowedHoursSettings { Enabled = true, Windows = { new TimeWindow { StartHour = 22, EndHour = 6 } } };
        Assert.True(overnight.IsWithinAllowedWindow(At(23)));
        Assert.True(overnight.IsWithinAllowedWindow(At(5, 59)));
        Assert.False(overnight.IsWithinAllowedWindow(At(6)));

        // A window whose start equals its end is empty, not a whole day. A disabled setting allows
        // any hour.
        var empty = new AllowedHoursSettings { Enabled = true, Windows = { new TimeWindow { StartHour = 9, EndHour = 9 } } };
        Assert.False(empty.IsWithinAllowedWindow(At(9)));
        Assert.True(new AllowedHoursSettings { Enabled = false }.IsWithinAllowedWindow(At(3)));

        // The StartHour and EndHour set without Windows become a single 16–20 window. 17:00 is
        // inside, 21:00 is outside, and Windows ends up with that one entry.
        var legacy = new AllowedHoursSettings { Enabled = true, StartHour = 16, EndHour = 20 };
        Assert.True(legacy.IsWithinAllowedWindow(At(17)));
        Assert.False(legacy.IsWithinAllowedWindow(At(21)));
        Assert.Single(legacy.Windows);
    }

    [Fact]
    public void App_rule_matching_and_modes()
    {
        // The rule name is trimmed and compared case-insensitively, with ".exe" optional. It
        // matches the process name "game", or the file name of the path even when the process name
        // differs. "gamebar" is not a match. In the default mode the app is blocked at any hour,
        // here 3:00.
        var rule = new AppRule { ExecutableName = " Game.EXE " };
        Assert.True(rule.MatchesProcess("game", null));
        Assert.True(rule.MatchesProcess("launcher", "/opt/games/GAME.exe"));
        Assert.False(rule.MatchesProcess("gamebar", "/opt/gamebar.exe"));
        Assert.True(rule.IsBlockedAt(At(3)));

        // With the same 17–20 window, BlockedDuringWindows blocks inside it and
        // AllowedOnlyDuringWindows blocks outside it.
        var during = new AppRule { ExecutableName = "game", Mode = AppRuleMode.BlockedDuringWindows, Windows = { new TimeWindow { StartHour = 17, EndHour = 20 } } };
        var allowedOnly = new AppRule { ExecutableName = "game", Mode = AppRuleMode.AllowedOnlyDuringWindows, Windows = { new TimeWindow { StartHour = 17, EndHour = 20 } } };
        Assert.True(during.IsBlockedAt(At(18)));
        Assert.False(during.IsBlockedAt(At(12)));
        Assert.False(allowedOnly.IsBlockedAt(At(18)));
        Assert.True(allowedOnly.IsBlockedAt(At(12)));

        var noWindows = new AppRule { ExecutableName = "game", Mode = AppRuleMode.BlockedDuringWindows };
        // Normalize gives a windowed rule with no windows exactly one window.
        noWindows.Normalize();
        Assert.Single(noWindows.Windows);
    }
}

public sealed class ClockGuardTests : TestData
{
    [Fact]
    public void First_tick_is_trusted()
    {
        // With no guard file yet, the first commit reports no tamper and allows the usage day to
        // reset.
        var result = new ClockGuard().CommitTick();
        Assert.False(result.TamperDetected);
        Assert.True(result.AllowUsageDayReset);
    }

    [Fact]
    public void Date_moved_back_is_tamper()
    {
        var guard = new ClockGuard();
        guard.CommitTick();
        var record = JsonFileStore.Read(StoragePaths.ClockGuardFile, () => new ClockGuardRecord());
        record.LastTrustedDate = CalendarDates.KeyFrom(DateTime.Today.AddDays(2));
        // The trusted date is moved two days ahead and Integrity is recomputed with the private
        // method. The file therefore still validates, and only the date check can flag it.
        record.Integrity = (string)typeof(ClockGuard).GetMethod("ComputeIntegrity", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { record })!;
        JsonFileStore.Write(StoragePaths.ClockGuardFile, record);

        // Peek reports the rollback without committing. CommitTick also reports it, with a "rolled
        // back" reason, and only ClearTamper clears it.
        Assert.True(guard.Peek().TamperDetected);
        var tick = guard.CommitTick();
        Assert.True(tick.TamperDetected);
        Assert.Contains("rolled back", tick.TamperReason);

        guard.ClearTamper();
        Assert.False(guard.Peek().TamperDetected);
    }

    [Fact]
    public void Edited_file_is_tamper()
    {
        var guard = new ClockGuard();
        guard.CommitTick();
        var record = JsonFileStore.Read(StoragePaths.ClockGuardFile, () => new ClockGuardRecord());
        // The tick value changes but Integrity does not, so the guard reports the file as modified
        // or corrupted.
        record.LastTickMs += 60_000;
        JsonFileStore.Write(StoragePaths.ClockGuardFile, record);
        Assert.Equal("Clock guard file was modified or corrupted.", guard.Peek().TamperReason);
    }
}

public sealed class RemoteRuleTests
{
    /// <summary>
    /// One day on either side of the date after which unsigned commands stop being accepted.
    /// </summary>
    private static readonly DateTimeOffset BeforeCutoff = RemoteCommandVerifier.UnsignedCompatibilityEndsUtc.AddDays(-1);
    private static readonly DateTimeOffset AfterCutoff = RemoteCommandVerifier.UnsignedCompatibilityEndsUtc.AddDays(1);

    [Fact]
    public void Command_verification()
    {
        using var signing = new Signing();
        // Builds a lock command whose envelope is signed with this test's key for the given
        // machine and sequence number. It expires a day after AfterCutoff, so it is unexpired at
        // both check times.
        RemoteCommandDto Cmd(string machine, long seq, string? envelope = null) => new()
        {
            CommandId = "c1",
            Type = "lock",
            Envelope = envelope ?? signing.Envelope(new { kind = "command", machineId = machine, commandId = "c1", type = "lock", seq, expiresUtc = AfterCutoff.AddDays(1).ToString("o") }),
        };
        // Every check uses machine "M1" with 5 as the last sequence number seen.
        RemoteCommandOutcome Check(RemoteCommandDto cmd, DateTimeOffset now) => RemoteCommandVerifier.Check(cmd, "M1", 5, now, signing.PublicKey).Outcome;

        // A command without an envelope is applied before the cutoff and fails as BadSignature
        // after it.
        Assert.Equal(RemoteCommandOutcome.Apply, Check(new RemoteCommandDto { CommandId = "c1", Type = "lock" }, BeforeCutoff));
        Assert.Equal(RemoteCommandOutcome.BadSignature, Check(new RemoteCommandDto { CommandId = "c1", Type = "lock" }, AfterCutoff));
        // Sequence 6 is applied, 5 is a Replay because it is not above the last seen, and machine
        // M2 is rejected. An envelope checked against another key's public key is BadSignature.
        Assert.Equal(RemoteCommandOutcome.Apply, Check(Cmd("M1", 6), AfterCutoff));
        Assert.Equal(RemoteCommandOutcome.Replay, Check(Cmd("M1", 5), AfterCutoff));
        Assert.Equal(RemoteCommandOutcome.Reject, Check(Cmd("M2", 6), AfterCutoff));
        using var other = new Signing();
        Assert.Equal(RemoteCommandOutcome.BadSignature, RemoteCommandVerifier.Check(Cmd("M1", 6), "M1", 5, AfterCutoff, other.PublicKey).Outcome);
    }

    [Fact]
    public void Override_dates()
    {
        var now = DateTimeOffset.UtcNow;
        var entry = new RemoteUserOverride { LockUntilUtc = now.AddMinutes(5).ToString("o"), UnlockUntilUtc = now.AddMinutes(-5).ToString("o"), BonusMinutes = 20, BonusDate = "2026-01-02" };
        // A lock ending in 5 minutes is active now but not at +6, and an unlock that ended 5
        // minutes ago is inactive. Bonus minutes count only on their BonusDate, and an unparsable
        // pause date reads as inactive rather than throwing.
        Assert.True(RemoteOverrideStore.IsLockActive(entry, now));
        Assert.False(RemoteOverrideStore.IsUnlockActive(entry, now));
        Assert.False(RemoteOverrideStore.IsLockActive(entry, now.AddMinutes(6)));
        Assert.Equal(20, RemoteOverrideStore.EffectiveBonusMinutes(entry, "2026-01-02"));
        Assert.Equal(0, RemoteOverrideStore.EffectiveBonusMinutes(entry, "2026-01-03"));
        Assert.True(RemoteOverrideStore.IsPauseActive(new RemoteOverrideState { PauseUntilUtc = now.AddMinutes(1).ToString("o") }, now));
        Assert.False(RemoteOverrideStore.IsPauseActive(new RemoteOverrideState { PauseUntilUtc = "not a date" }, now));
    }
}
