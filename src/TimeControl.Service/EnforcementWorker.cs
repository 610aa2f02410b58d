/*
 * Runs a loop that enforces per-user daily time limits, allowed hours and app rules on interactive
 * sessions, once every five seconds. Each tick loads settings, usage and remote overrides fresh
 * from storage. It then checks the license, remote pause and clock guard. After that it walks the
 * active sessions to charge elapsed minutes, lock sessions, show warnings and end blocked
 * processes. SyncAccountGates then sets logon permission for every configured account, and
 * WriteStatus writes a status file. Three in-memory throttle dictionaries, keyed
 * case-insensitively by user name, limit repeated locks and notifications. They are cleared when
 * the calendar day key changes.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TimeControl.Service.Native;
using TimeControl.Shared;
using TimeControl.Shared.Localization;
using TimeControl.Shared.Licensing;
using TimeControl.Shared.Remote;

namespace TimeControl.Service;

internal sealed class EnforcementWorker : BackgroundService
{
    private readonly ILogger<EnforcementWorker> _logger;
    private readonly SettingsStore _settingsStore = new();
    private readonly UsageStore _usageStore = new();
    private readonly ClockGuard _clockGuard = new();
    private readonly LicenseService _licenseService = new();
    /// <summary>
    /// Holds the time BlockUser last recorded a lock attempt for each user, so that user's sessions
    /// are not locked again within 30 seconds.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _lastLogoffUtc = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the last successful warning launch per user, used for a 60-second throttle.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _lastWarningLaunchUtc = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed as "user|executable", so each blocked app has its own 90-second notification throttle
    /// per user.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _lastAppBlockNotifyUtc = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the day key from the last reset, compared each tick by ResetDailyMarkersIfNeeded.
    /// </summary>
    private string _trackedDate = CalendarDates.TodayKey();

    public EnforcementWorker(ILogger<EnforcementWorker> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Directories and locale are prepared before the first status write. Each tick runs inside its
    /// own try block, so an exception is logged and shown in the status file instead of ending the
    /// loop.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        StoragePaths.EnsureDirectories();
        UiLocale.ApplySavedOrDefault();
        _logger.LogInformation("PC Time Gatekeeper enforcement started.");
        // Passing no sessions and no settings makes WriteStatus load settings and usage itself.
        WriteStatus([], UiText.Get("SvcStarting"));

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                Tick();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Enforcement tick failed.");
                WriteStatus([], UiText.Format("SvcTickError", ex.Message));
            }

            try
            {
                // Cancelling the token during the delay throws OperationCanceledException, which
                // ends the loop below when the service stops.
                await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// The order of checks decides precedence. The license comes first, then remote pause, then
    /// clock tamper, then per-session remote lock, remote unlock, allowed hours, zero limit and
    /// exhausted time.
    /// </summary>
    private void Tick()
    {
        // The saved locale is applied again on every tick, so UiText messages follow a locale
        // saved after startup.
        UiLocale.ApplySavedOrDefault();
        ResetDailyMarkersIfNeeded();
        _licenseService.TryRefreshOnlineIfDue(TimeSpan.FromHours(6));
        var licenseState = _licenseService.GetState();

        // While the license is not operational, nothing is enforced or counted and CommitTick is
        // skipped; only the status file is updated.
        if (!licenseState.IsOperational)
        {
            var unlicensedSessions = SessionEnumerator.GetInteractiveSessions();
            var offSettings = _settingsStore.Load();
            var offUsage = _usageStore.Load();
            WriteStatus(
                unlicensedSessions,
                UiText.Format("SvcLicensePaused", licenseState.Summary),
                offSettings,
                offUsage);
            return;
        }

        // The result supplies the elapsed minutes charged to each counted user and the tamper flag
        // checked below.
        var clockGuard = _clockGuard.CommitTick(2);
        var settings = _settingsStore.Load();
        var usage = _usageStore.Load();
        var sessions = SessionEnumerator.GetInteractiveSessions();
        var localNow = DateTime.Now;
        var utcNow = DateTimeOffset.UtcNow;
        var remote = RemoteOverrideStore.Load();
        var todayKey = CalendarDates.TodayKey();
        // Usage is saved only when at least one session was charged this tick.
        var usageDirty = false;
        var countedUsers = new List<string>();

        // A remote pause skips everything else, including tamper blocking, minute counting and the
        // account gate sync.
        if (RemoteOverrideStore.IsPauseActive(remote, utcNow))
        {
            WriteStatus(
                sessions,
                "Remote pause active.",
                settings,
                usage);
            return;
        }

        // On tamper, every enabled user is blocked whether or not they have a session, and the
        // tick ends before any minutes are charged.
        if (clockGuard.TamperDetected)
        {
            foreach (var limit in settings.Users.Where(u => u.Enabled))
            {
                BlockUser(
                    limit.UserName,
                    sessions,
                    UiText.Get("ReasonClockTamper"));
            }

            WriteStatus(sessions, UiText.Format("SvcClockTamper", clockGuard.TamperReason ?? ""), settings, usage);
            _logger.LogWarning("Clock tamper lock active: {Reason}", clockGuard.TamperReason);
            return;
        }

        // Only active sessions are counted or checked here; other sessions are touched only
        // through BlockUser.
        foreach (var session in sessions.Where(s => s.IsActive))
        {
            // Users with no settings entry, or whose limit is disabled, get no tray, no counting
            // and no app rules.
            var limit = _settingsStore.FindUser(settings, session.UserName);
            if (limit is null || !limit.Enabled)
            {
                continue;
            }

            EnsureTray(session);
            var remoteUser = remote.Users.FirstOrDefault(u =>
                string.Equals(u.UserName, session.UserName, StringComparison.OrdinalIgnoreCase));

            // A remote lock is checked before the remote unlock, so the lock wins when both are
            // active.
            if (RemoteOverrideStore.IsLockActive(remoteUser, utcNow))
            {
                BlockUser(session.UserName, sessions, "Remote lock");
                countedUsers.Add($"{session.UserName} (remote lock)");
                continue;
            }

            // A remote unlock lets the user log on and skips hours and limits without charging
            // minutes, but app rules still apply.
            if (RemoteOverrideStore.IsUnlockActive(remoteUser, utcNow))
            {
                LocalAccountGate.TrySetLogonAllowed(session.UserName, true, out _);
                EnforceAppRules(session, limit, localNow);
                continue;
            }

            if (!limit.IsInAllowedHoursNow(localNow))
            {
                BlockUser(
                    session.UserName,
                    sessions,
                    UiText.Get("ReasonBlackout"));
                countedUsers.Add(UiText.Format("SvcSuffixBlackout", session.UserName));
                continue;
            }

            // Zero allowance should drop out of the desktop promptly (minutes-used may stay below limit).
            var todayLimit = limit.GetTodayLimitMinutes();
            if (todayLimit <= 0)
            {
                BlockUser(
                    session.UserName,
                    sessions,
                    UiText.Get("ReasonZeroLimit"));
                countedUsers.Add(UiText.Format("SvcSuffixZeroLimit", session.UserName));
                continue;
            }

            // Minutes are charged only after the blackout and zero-limit checks, so time spent
            // outside allowed hours or under a zero limit is never counted.
            _usageStore.AddMinutes(usage, session.UserName, clockGuard.ElapsedMinutes);
            usageDirty = true;
            countedUsers.Add(session.UserName);

            var minutesUsed = _usageStore.GetMinutesUsed(usage, session.UserName);
            var bonus = RemoteOverrideStore.EffectiveBonusMinutes(remoteUser, todayKey);
            var remaining = TimeMath.RemainingMinutes(todayLimit, minutesUsed, bonus);

            // Once time is exhausted the session is blocked and app rules are skipped for this
            // tick.
            if (TimeMath.IsExhausted(remaining))
            {
                BlockUser(session.UserName, sessions, UiText.Get("ReasonDailyUsed"));
                continue;
            }

            if (TimeMath.IsInWarningWindow(remaining))
            {
                MaybeShowWarning(session, remaining);
            }

            EnforceAppRules(session, limit, localNow);
        }

        if (usageDirty)
        {
            _usageStore.Save(usage);
        }

        // The gate sync covers all configured users, including those with no active session, so
        // logged-off accounts are also disabled or re-enabled.
        SyncAccountGates(settings, usage, sessions, localNow, remote, utcNow, todayKey);

        // Elapsed minutes are shown with up to two decimals, for example 0.0833 is shown as
        // "0.08".
        var message = countedUsers.Count == 0
            ? UiText.Get("SvcNoActiveSession")
            : UiText.Format("SvcCounting", string.Join(", ", countedUsers), $"{clockGuard.ElapsedMinutes:0.##}");

        WriteStatus(sessions, message, settings, usage);
        _logger.LogInformation("Tick: {Message}", message);
    }

    /// <summary>
    /// Sets each configured account's logon permission using the same rules as Tick. A disabled
    /// limit re-allows logon, remote lock or unlock overrides the local rules, and otherwise logon
    /// needs a positive limit, positive remaining time and allowed hours.
    /// </summary>
    private void SyncAccountGates(
        AppSettings settings,
        UsageState usage,
        IReadOnlyList<UserSession> sessions,
        DateTime localNow,
        RemoteOverrideState remote,
        DateTimeOffset utcNow,
        string todayKey)
    {
        foreach (var user in settings.Users)
        {
            if (!user.Enabled)
            {
                // A failure is logged only when an error text comes back.
                if (!LocalAccountGate.TrySetLogonAllowed(user.UserName, allowed: true, out var enableError) && enableError is not null)
                {
                    _logger.LogDebug("Could not re-enable {User}: {Error}", user.UserName, enableError);
                }

                continue;
            }

            var remoteUser = remote.Users.FirstOrDefault(u =>
                string.Equals(u.UserName, user.UserName, StringComparison.OrdinalIgnoreCase));

            if (RemoteOverrideStore.IsLockActive(remoteUser, utcNow))
            {
                LocalAccountGate.TrySetLogonAllowed(user.UserName, allowed: false, out _);
                continue;
            }

            if (RemoteOverrideStore.IsUnlockActive(remoteUser, utcNow))
            {
                LocalAccountGate.TrySetLogonAllowed(user.UserName, allowed: true, out _);
                continue;
            }

            var limit = user.GetTodayLimitMinutes();
            var minutesUsed = _usageStore.GetMinutesUsed(usage, user.UserName);
            var bonus = RemoteOverrideStore.EffectiveBonusMinutes(remoteUser, todayKey);
            var remaining = TimeMath.RemainingMinutes(limit, minutesUsed, bonus);
            var inHours = user.IsInAllowedHoursNow(localNow);
            var allowed = limit > 0 && remaining > 0 && inHours;

            // When the gate cannot be set, the user is skipped, so no sessions are locked for them
            // in this pass.
            if (!LocalAccountGate.TrySetLogonAllowed(user.UserName, allowed, out var gateError))
            {
                _logger.LogWarning("Account gate failed for {User} (allow={Allow}): {Error}", user.UserName, allowed, gateError);
                continue;
            }

            if (!allowed)
            {
                // The reason follows a fixed priority: blackout first, then zero limit, then daily
                // time used.
                var reason = !inHours
                    ? UiText.Get("ReasonBlackout")
                    : limit <= 0
                        ? UiText.Get("ReasonZeroLimit")
                        : UiText.Get("ReasonDailyUsed");
                // If Tick already locked this user in the same tick, the 30-second throttle in
                // BlockUser stops a second lock and leaves only the logon disable.
                BlockUser(user.UserName, sessions, reason);
            }
        }
    }

    /// <summary>
    /// Logon is disabled on every call without a throttle, and only the session locking is
    /// throttled. Sessions of any state that belong to the user are locked, and running apps are
    /// left open.
    /// </summary>
    private void BlockUser(string userName, IReadOnlyList<UserSession> sessions, string reason)
    {
        LocalAccountGate.TrySetLogonAllowed(userName, allowed: false, out _);

        if (_lastLogoffUtc.TryGetValue(userName, out var last) &&
            DateTimeOffset.UtcNow - last < TimeSpan.FromSeconds(30))
        {
            return;
        }

        var anyLocked = false;
        foreach (var session in sessions.Where(s => string.Equals(s.UserName, userName, StringComparison.OrdinalIgnoreCase)))
        {
            if (SessionControl.LockSession(session.SessionId))
            {
                anyLocked = true;
                _logger.LogInformation(
                    "Locked session {Session} for {User} ({Reason}). Account disabled; apps kept running.",
                    session.SessionId,
                    userName,
                    reason);
            }
        }

        // The timestamp is recorded whenever the user has a session, even if every lock failed, so
        // a failed lock is retried only after 30 seconds. A user with no session gets no
        // timestamp, and the log line repeats on each call.
        if (anyLocked || sessions.Any(s => string.Equals(s.UserName, userName, StringComparison.OrdinalIgnoreCase)))
        {
            _lastLogoffUtc[userName] = DateTimeOffset.UtcNow;
        }
        else
        {
            _logger.LogInformation("Disabled logon for {User} ({Reason}).", userName, reason);
        }
    }

    /// <summary>
    /// Settings and usage are loaded from the stores when the caller passes null. The blocked list
    /// and each session's IsCounting flag use limit, remaining time and allowed hours only. Remote
    /// lock, unlock and clock tamper do not affect them.
    /// </summary>
    private void WriteStatus(
        IReadOnlyList<UserSession> sessions,
        string message,
        AppSettings? settings = null,
        UsageState? usage = null)
    {
        settings ??= _settingsStore.Load();
        usage ??= _usageStore.Load();
        // One timestamp feeds both the UTC round-trip string and the local display string, so the
        // two always match.
        var now = DateTimeOffset.Now;
        var localNow = DateTime.Now;
        var remote = RemoteOverrideStore.Load();
        var todayKey = CalendarDates.TodayKey();

        var blocked = settings.Users
            .Where(u => u.Enabled)
            .Where(u =>
            {
                var limit = u.GetTodayLimitMinutes();
                var remoteUser = remote.Users.FirstOrDefault(o =>
                    string.Equals(o.UserName, u.UserName, StringComparison.OrdinalIgnoreCase));
                var bonus = RemoteOverrideStore.EffectiveBonusMinutes(remoteUser, todayKey);
                var remaining = TimeMath.RemainingMinutes(limit, _usageStore.GetMinutesUsed(usage, u.UserName), bonus);
                return limit <= 0 || remaining <= 0 || !u.IsInAllowedHoursNow(localNow);
            })
            .Select(u => u.UserName)
            .ToList();

        if (blocked.Count > 0)
        {
            // The blocked users are appended to the message rather than replacing it.
            message += UiText.Format("SvcBlockedLogon", string.Join(", ", blocked));
        }

        var status = new ServiceStatus
        {
            LastTickUtc = now.ToUniversalTime().ToString("o"),
            LastTickLocal = CalendarDates.FormatLocal(now),
            Message = message,
            Sessions = sessions.Select(s =>
            {
                var limit = _settingsStore.FindUser(settings, s.UserName);
                var remoteUser = remote.Users.FirstOrDefault(u =>
                    string.Equals(u.UserName, s.UserName, StringComparison.OrdinalIgnoreCase));
                var bonus = RemoteOverrideStore.EffectiveBonusMinutes(remoteUser, todayKey);
                var isCounting = s.IsActive &&
                    limit is not null &&
                    limit.Enabled &&
                    limit.IsInAllowedHoursNow(localNow) &&
                    limit.GetTodayLimitMinutes() > 0 &&
                    TimeMath.RemainingMinutes(
                        limit.GetTodayLimitMinutes(),
                        _usageStore.GetMinutesUsed(usage, s.UserName),
                        bonus) > 0;

                return new SessionStatusEntry
                {
                    SessionId = s.SessionId,
                    UserName = s.UserName,
                    State = WtsApi.StateName(s.State),
                    IsCounting = isCounting,
                };
            }).ToList(),
        };

        // The status file is overwritten on every call.
        JsonFileStore.Write(StoragePaths.StatusFile, status);
    }

    /// <summary>
    /// When the day key changes, all throttles are cleared, so the first lock or notification of a
    /// new day is not held back by the previous day's timestamps.
    /// </summary>
    private void ResetDailyMarkersIfNeeded()
    {
        var today = CalendarDates.TodayKey();
        if (string.Equals(_trackedDate, today, StringComparison.Ordinal))
        {
            return;
        }

        _trackedDate = today;
        _lastWarningLaunchUtc.Clear();
        _lastLogoffUtc.Clear();
        _lastAppBlockNotifyUtc.Clear();
    }

    /// <summary>
    /// Only processes in this session that match a rule blocked at localNow are ended. A
    /// notification is considered only when at least one process was actually ended.
    /// </summary>
    private void EnforceAppRules(UserSession session, UserLimitSettings limit, DateTime localNow)
    {
        var rules = limit.GetEffectiveAppRules();
        foreach (var rule in rules)
        {
            if (!rule.IsBlockedAt(localNow))
            {
                continue;
            }

            var killed = SessionProcessControl.TerminateMatchingInSession(
                session.SessionId,
                rule,
                out var killedNames);
            if (killed > 0)
            {
                _logger.LogInformation(
                    "App block: closed {Count} process(es) for {User} matching {Exe}: {Names}",
                    killed,
                    session.UserName,
                    rule.ExecutableName,
                    string.Join(", ", killedNames.Distinct(StringComparer.OrdinalIgnoreCase)));

                MaybeShowAppBlockedNotify(session, rule);
            }
        }
    }

    /// <summary>
    /// The per user and executable 90-second throttle is checked first. Any notify process already
    /// running in the session also blocks this, so app notices and time warnings never run at once.
    /// The timestamp is set only after a successful launch, so a failed launch is tried again next
    /// time.
    /// </summary>
    private void MaybeShowAppBlockedNotify(UserSession session, AppRule rule)
    {
        var key = $"{session.UserName}|{rule.ExecutableName}";
        if (_lastAppBlockNotifyUtc.TryGetValue(key, out var lastNotify) &&
            DateTimeOffset.UtcNow - lastNotify < TimeSpan.FromSeconds(90))
        {
            return;
        }

        if (SessionProcessLauncher.IsNotifyRunningInSession(session.SessionId))
        {
            return;
        }

        var notifyPath = SessionProcessLauncher.FindNotifyExecutable();
        if (notifyPath is null)
        {
            return;
        }

        // Double quotes are removed so the label stays a single quoted argument.
        var label = rule.Label.Replace("\"", string.Empty);
        var arguments = $"--seconds 12 --app-blocked \"{label}\"";
        if (!SessionProcessLauncher.TryLaunchInSession(session.SessionId, notifyPath, arguments, out var error))
        {
            _logger.LogDebug("App-block notify failed for {User}: {Error}", session.UserName, error);
            return;
        }

        _lastAppBlockNotifyUtc[key] = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// A running notify process is checked before the 60-second per-user throttle. The throttle
    /// starts only after a successful launch.
    /// </summary>
    private void MaybeShowWarning(UserSession session, double remainingMinutes)
    {
        if (SessionProcessLauncher.IsNotifyRunningInSession(session.SessionId))
        {
            return;
        }

        if (_lastWarningLaunchUtc.TryGetValue(session.UserName, out var last) &&
            DateTimeOffset.UtcNow - last < TimeSpan.FromSeconds(60))
        {
            return;
        }

        var notifyPath = SessionProcessLauncher.FindNotifyExecutable();
        if (notifyPath is null)
        {
            _logger.LogWarning("Notify executable not found; skipping on-screen warning for {User}.", session.UserName);
            return;
        }

        // Remaining minutes become whole seconds, rounded up with a minimum of 1. For example, 2.5
        // minutes gives 150 and 0.004 minutes gives 1.
        var seconds = Math.Max(1, (int)Math.Ceiling(remainingMinutes * 60));
        var arguments = $"--seconds {seconds}";
        if (!SessionProcessLauncher.TryLaunchInSession(session.SessionId, notifyPath, arguments, out var error))
        {
            _logger.LogWarning("Failed to launch notify for {User}: {Error}", session.UserName, error);
            return;
        }

        _lastWarningLaunchUtc[session.UserName] = DateTimeOffset.UtcNow;
        _logger.LogInformation("Warning shown to {User} with {Seconds}s remaining.", session.UserName, seconds);
    }

    /// <summary>
    /// Called for every enforced active session on each tick. It launches the tray only when none
    /// is running in that session, and a failed launch is retried on the next tick.
    /// </summary>
    private void EnsureTray(UserSession session)
    {
        if (SessionProcessLauncher.IsTrayRunningInSession(session.SessionId))
        {
            return;
        }

        var trayPath = SessionProcessLauncher.FindTrayExecutable();
        if (trayPath is null)
        {
            _logger.LogDebug("Tray executable not found.");
            return;
        }

        if (!SessionProcessLauncher.TryLaunchInSession(session.SessionId, trayPath, string.Empty, out var error))
        {
            _logger.LogWarning("Failed to launch tray for {User}: {Error}", session.UserName, error);
            return;
        }

        _logger.LogInformation("Tray status icon started for {User} in session {Session}.", session.UserName, session.SessionId);
    }
}
