/*
 * Runs a background loop that, after an 8-second start delay and then every 30 seconds, links this
 * machine to a remote service, reports local users and their usage, and applies the verified
 * settings and commands it receives. Each tick loads the persisted device state and first tries to
 * claim a pending pairing code. It then syncs, and only while the subscription is active does it
 * check and apply desired settings, then commands in sequence order. Commands change the remote
 * override store, local logon permission and live sessions, and their ids are acknowledged in a
 * second sync call. Device state is saved right after each change, so a later failure in the same
 * tick keeps earlier progress.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TimeControl.Shared;
using TimeControl.Shared.Licensing;
using TimeControl.Shared.Remote;

namespace TimeControl.Service;

/// <summary>Optional cloud link: device token + commands + desired settings.</summary>
internal sealed class RemoteSyncWorker : BackgroundService
{
    private readonly RemoteClient _client = new();
    private readonly SettingsStore _settingsStore = new();
    private readonly UsageStore _usageStore = new();
    private readonly ILogger<RemoteSyncWorker> _logger;
    /// <summary>
    /// Hex SHA-256 of the last desired-settings JSON that was saved. It lives only in memory, so
    /// after a restart the first verified settings are written once more even if nothing changed.
    /// </summary>
    private string? _lastAppliedSettingsHash;

    public RemoteSyncWorker(ILogger<RemoteSyncWorker> logger)
    {
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // A cancellation during this first delay returns before any tick runs.
            await Task.Delay(TimeSpan.FromSeconds(8), stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Any exception from a tick is logged, and the loop keeps going, so one bad tick
                // never stops the worker.
                await TickAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Remote sync tick failed.");
            }

            try
            {
                await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task TickAsync(CancellationToken cancellationToken)
    {
        var state = RemoteDeviceStateStore.Load();
        var baseUrl = ActivationSettingsStore.ResolveBaseUrl(null);
        // The stored machine id wins; a computed id is used for this tick only and is not written
        // back here.
        var machineId = string.IsNullOrWhiteSpace(state.MachineId)
            ? MachineIdentity.GetMachineId()
            : state.MachineId;

        // A failed claim that is not merely pending records its error but keeps the code, so the
        // claim is tried again on every tick. A pending result saves nothing.
        if (!state.Linked && !string.IsNullOrWhiteSpace(state.PendingPairingCode))
        {
            var claim = await _client.PairClaimAsync(baseUrl, machineId, state.PendingPairingCode, cancellationToken)
                .ConfigureAwait(false);
            if (claim.Success)
            {
                state.DeviceToken = claim.DeviceToken;
                state.AccountEmail = claim.AccountEmail;
                state.Linked = true;
                state.PendingPairingCode = null;
                state.PairingExpiresUtc = null;
                state.LastError = null;
                RemoteDeviceStateStore.Save(state);
                _logger.LogInformation("Remote device token claimed for {MachineId}", machineId);
            }
            else if (!claim.Pending)
            {
                state.LastError = claim.Error ?? claim.Message;
                RemoteDeviceStateStore.Save(state);
            }
        }

        // This also ends the tick right after a failed or still-pending claim.
        if (!state.Linked || string.IsNullOrWhiteSpace(state.DeviceToken))
        {
            return;
        }

        var verifyPublicKey = await _client
            .TryGetCommandVerifyPublicKeyAsync(baseUrl, cancellationToken)
            .ConfigureAwait(false);
        // Pinned on first use: a key the server offers later never replaces the one already trusted.
        if (!string.IsNullOrWhiteSpace(verifyPublicKey) &&
            string.IsNullOrWhiteSpace(state.CommandVerifyPublicKey))
        {
            state.CommandVerifyPublicKey = verifyPublicKey;
            RemoteDeviceStateStore.Save(state);
        }

        // A non-empty built-in key takes precedence over the pinned key. The pinned key is used
        // only when the built-in one is blank.
        var commandVerifyKey = string.IsNullOrWhiteSpace(RemoteCommandVerifier.ProductionCommandPublicKey)
            ? state.CommandVerifyPublicKey
            : RemoteCommandVerifier.ProductionCommandPublicKey;

        var localUsers = LocalUserDirectory.ListInteractiveUsers(includeDisabled: true);
        // Disabled accounts are reported too. A blank display name is replaced by the user name.
        var reportedUsers = localUsers
            .Select(u => new RemoteSyncUserReport
            {
                UserName = u.UserName,
                DisplayName = string.IsNullOrWhiteSpace(u.DisplayName) ? u.UserName : u.DisplayName,
            })
            .ToList();

        var status = BuildUsageStatus(reportedUsers);
        var agentVersion = TryReadAppVersion();
        var result = await _client.SyncAsync(
            baseUrl,
            machineId,
            state.DeviceToken!,
            null,
            reportedUsers,
            cancellationToken,
            state.DevicePrivateKeyPkcs8,
            status,
            agentVersion).ConfigureAwait(false);

        if (!result.Success)
        {
            state.LastError = result.Error;
            RemoteDeviceStateStore.Save(state);
            _logger.LogDebug("Remote sync failed: {Error}", result.Error);
            return;
        }

        // Server time is preferred; the fallback is local UTC in round-trip format.
        state.LastSyncUtc = result.ServerUtc ?? DateTimeOffset.UtcNow.ToString("o");
        state.LastSubscriptionActive = result.SubscriptionActive;
        state.LastError = null;
        RemoteDeviceStateStore.Save(state);

        // With no active subscription, the tick stops after recording status, so no settings or
        // commands are applied.
        if (!result.SubscriptionActive)
        {
            return;
        }

        // The verifier takes the version by ref and may advance it even when it returns no
        // settings. The new value is persisted only if it changed.
        var settingsVersion = state.LastSettingsVersion;
        var verifiedSettings = RemoteCommandVerifier.CheckSettings(
            result.SettingsEnvelope,
            result.DesiredSettings,
            machineId,
            ref settingsVersion,
            DateTimeOffset.UtcNow,
            commandVerifyKey);
        if (verifiedSettings.HasValue)
        {
            ApplyDesiredSettings(verifiedSettings.Value);
        }

        if (settingsVersion != state.LastSettingsVersion)
        {
            state.LastSettingsVersion = settingsVersion;
            RemoteDeviceStateStore.Save(state);
        }

        if (result.Commands.Count == 0)
        {
            return;
        }

        var acked = new List<string>();
        // ToList runs every check before the loop starts, so each command is checked against the
        // sequence stored before this batch. Sorting by Seq ascending lets LastCommandSeq only
        // grow as commands are applied.
        var sorted = result.Commands
            .Select(cmd => (cmd, verify: RemoteCommandVerifier.Check(cmd, machineId, state.LastCommandSeq, DateTimeOffset.UtcNow, commandVerifyKey)))
            .OrderBy(x => x.verify.Seq)
            .ToList();

        foreach (var (cmd, verify) in sorted)
        {
            try
            {
                switch (verify.Outcome)
                {
                    // The continue skips the acknowledgement, so rejected commands are never
                    // acked. Other outcomes that do not apply are still acked below.
                    case RemoteCommandOutcome.Reject:
                        _logger.LogWarning("Ignored remote command {Id}: {Reason}",
                            cmd.CommandId, verify.Reason);
                        continue;
                    case RemoteCommandOutcome.Apply:
                        ApplyCommand(cmd);
                        // The sequence is saved after each applied command, so progress survives a
                        // crash partway through the batch.
                        if (verify.Seq > state.LastCommandSeq)
                        {
                            state.LastCommandSeq = verify.Seq;
                            RemoteDeviceStateStore.Save(state);
                        }

                        break;
                    default:
                        _logger.LogInformation("Remote command {Id} not applied: {Reason}",
                            cmd.CommandId, verify.Reason);
                        break;
                }

                // The ack is reached only when no exception was thrown; commands that throw, or
                // that have a blank id, stay unacknowledged.
                if (!string.IsNullOrWhiteSpace(cmd.CommandId))
                {
                    acked.Add(cmd.CommandId);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to apply remote command {Id} ({Type})", cmd.CommandId, cmd.Type);
            }
        }

        if (acked.Count > 0)
        {
            // Status is rebuilt so the server sees state after the commands ran. The result of
            // this call is ignored.
            await _client.SyncAsync(
                    baseUrl,
                    machineId,
                    state.DeviceToken!,
                    acked,
                    reportedUsers,
                    cancellationToken,
                    state.DevicePrivateKeyPkcs8,
                    BuildUsageStatus(reportedUsers),
                    agentVersion)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Builds the anonymous status object sent with each sync, one entry per reported user. Users
    /// with no enabled local config are reported with limited false and zero limit and remaining.
    /// Values are rounded to one decimal, for example 45.27 used minutes becomes 45.3.
    /// </summary>
    private object BuildUsageStatus(IReadOnlyList<RemoteSyncUserReport> reportedUsers)
    {
        var settings = _settingsStore.Load();
        var usage = _usageStore.Load();
        var overrides = RemoteOverrideStore.Load();
        var today = CalendarDates.TodayKey();
        var nowUtc = DateTimeOffset.UtcNow;
        // Only active sessions count as signed in, matched by user name without regard to case.
        var activeUsers = SessionEnumerator.GetInteractiveSessions()
            .Where(s => s.IsActive)
            .Select(s => s.UserName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var users = new List<object>();
        foreach (var reported in reportedUsers)
        {
            var config = _settingsStore.FindUser(settings, reported.UserName);
            config?.EnsureWeekdayLimits();
            var limited = config?.Enabled ?? false;
            var dailyLimit = limited ? config!.GetTodayLimitMinutes() : 0;
            var used = _usageStore.GetMinutesUsed(usage, reported.UserName);
            var remoteOverride = overrides.Users.FirstOrDefault(u =>
                string.Equals(u.UserName, reported.UserName, StringComparison.OrdinalIgnoreCase));
            var bonus = RemoteOverrideStore.EffectiveBonusMinutes(remoteOverride, today);
            var remaining = limited ? TimeMath.RemainingMinutes(dailyLimit, used, bonus) : 0;
            var remoteLockActive = RemoteOverrideStore.IsLockActive(remoteOverride, nowUtc);
            var remoteUnlockActive = RemoteOverrideStore.IsUnlockActive(remoteOverride, nowUtc);
            // An active unlock cancels an active lock, so a user counts as locked only when a lock
            // is running and no unlock is.
            var remoteLocked = remoteLockActive && !remoteUnlockActive;

            users.Add(new
            {
                userName = reported.UserName,
                displayName = reported.DisplayName,
                limited,
                usedMinutes = Math.Round(used, 1),
                dailyLimitMinutes = dailyLimit,
                bonusTodayMinutes = Math.Round(bonus, 1),
                remainingMinutes = Math.Round(remaining, 1),
                signedIn = activeUsers.Contains(reported.UserName),
                remoteLocked,
            });
        }

        return new
        {
            statsDate = today,
            generatedUtc = FormatUtc(nowUtc),
            remotePaused = RemoteOverrideStore.IsPauseActive(overrides, nowUtc),
            users,
        };
    }

    /// <summary>
    /// Product version is preferred over file version, and the result is trimmed. Any failure gives
    /// null, and null is passed on as the agent version.
    /// </summary>
    private static string? TryReadAppVersion()
    {
        try
        {
            var path = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return null;
            }

            var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
            var version = info.ProductVersion ?? info.FileVersion;
            return string.IsNullOrWhiteSpace(version) ? null : version.Trim();
        }
        catch
        {
            return null;
        }
    }

    private void ApplyDesiredSettings(JsonElement desired)
    {
        // The hash covers the exact raw text, so the same settings with different whitespace or
        // property order count as a change and are saved again.
        var raw = desired.GetRawText();
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
        if (string.Equals(hash, _lastAppliedSettingsHash, StringComparison.Ordinal))
        {
            return;
        }

        var settings = JsonSerializer.Deserialize<AppSettings>(raw, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
        });
        // A payload without Users is ignored and its hash is not recorded, so it is parsed again
        // the next time it arrives.
        if (settings?.Users is null)
        {
            return;
        }

        foreach (var user in settings.Users)
        {
            user.EnsureWeekdayLimits();
        }

        // The whole settings object replaces the stored one. The hash is recorded only after Save
        // returns, so a failed save is retried on the next tick.
        _settingsStore.Save(settings);
        _lastAppliedSettingsHash = hash;
        _logger.LogInformation("Applied remote desired settings ({UserCount} users).", settings.Users.Count);
    }

    private void ApplyCommand(RemoteCommandDto cmd)
    {
        // Trimming and lower-casing let "addMinutes" match the "addminutes" case. A null type
        // falls through to the unknown-type warning.
        var type = (cmd.Type ?? "").Trim().ToLowerInvariant();
        var userName = ReadString(cmd.Payload, "userName");
        var minutes = ReadDouble(cmd.Payload, "minutes");
        var untilUtc = ReadString(cmd.Payload, "untilUtc");
        // The overrides are loaded once here and saved by each known branch after it edits them.
        var overrides = RemoteOverrideStore.Load();
        var now = DateTimeOffset.UtcNow;

        switch (type)
        {
            case "lock":
            {
                // Locks last 12 hours by default. With no user name, every enabled user in local
                // settings is locked. Each lock clears any unlock, denies logon and locks that
                // user's open sessions. The result of TrySetLogonAllowed is discarded.
                var until = ParseUntilOrDefault(untilUtc, now.AddHours(12));
                if (!string.IsNullOrWhiteSpace(userName))
                {
                    var o = RemoteOverrideStore.GetOrAdd(overrides, userName);
                    o.LockUntilUtc = FormatUtc(until);
                    o.UnlockUntilUtc = null;
                    LocalAccountGate.TrySetLogonAllowed(userName, allowed: false, out _);
                    foreach (var session in SessionEnumerator.GetInteractiveSessions()
                                 .Where(s => string.Equals(s.UserName, userName, StringComparison.OrdinalIgnoreCase)))
                    {
                        SessionControl.LockSession(session.SessionId);
                    }
                }
                else
                {
                    var settings = _settingsStore.Load();
                    foreach (var user in settings.Users.Where(u => u.Enabled))
                    {
                        var o = RemoteOverrideStore.GetOrAdd(overrides, user.UserName);
                        o.LockUntilUtc = FormatUtc(until);
                        o.UnlockUntilUtc = null;
                        LocalAccountGate.TrySetLogonAllowed(user.UserName, allowed: false, out _);
                        foreach (var session in SessionEnumerator.GetInteractiveSessions()
                                     .Where(s => string.Equals(s.UserName, user.UserName, StringComparison.OrdinalIgnoreCase)))
                        {
                            SessionControl.LockSession(session.SessionId);
                        }
                    }
                }

                RemoteOverrideStore.Save(overrides);
                _logger.LogInformation("Remote lock applied for {User}", userName ?? "*");
                break;
            }

            case "unlock":
            {
                // Unlocks last 1 hour by default. They clear the lock and allow logon again, but
                // sessions that are already locked are left as they are.
                var until = ParseUntilOrDefault(untilUtc, now.AddHours(1));
                if (!string.IsNullOrWhiteSpace(userName))
                {
                    var o = RemoteOverrideStore.GetOrAdd(overrides, userName);
                    o.UnlockUntilUtc = FormatUtc(until);
                    o.LockUntilUtc = null;
                    LocalAccountGate.TrySetLogonAllowed(userName, allowed: true, out _);
                }
                else
                {
                    var settings = _settingsStore.Load();
                    foreach (var user in settings.Users.Where(u => u.Enabled))
                    {
                        var o = RemoteOverrideStore.GetOrAdd(overrides, user.UserName);
                        o.UnlockUntilUtc = FormatUtc(until);
                        o.LockUntilUtc = null;
                        LocalAccountGate.TrySetLogonAllowed(user.UserName, allowed: true, out _);
                    }
                }

                RemoteOverrideStore.Save(overrides);
                _logger.LogInformation("Remote unlock until {Until} for {User}", until, userName ?? "*");
                break;
            }

            case "pause":
            {
                // Pause is a single device-wide window, 30 minutes by default. It is reported as
                // remotePaused in the status.
                var until = ParseUntilOrDefault(untilUtc, now.AddMinutes(30));
                overrides.PauseUntilUtc = FormatUtc(until);
                RemoteOverrideStore.Save(overrides);
                _logger.LogInformation("Remote pause until {Until}", until);
                break;
            }

            case "addminutes":
            {
                // This returns without saving and without throwing, so the command is still
                // acknowledged and will not come back.
                if (string.IsNullOrWhiteSpace(userName) || minutes <= 0)
                {
                    _logger.LogWarning("addMinutes missing userName/minutes.");
                    return;
                }

                var today = CalendarDates.TodayKey();
                var o = RemoteOverrideStore.GetOrAdd(overrides, userName);
                // Bonus minutes belong to one calendar day. With 15 bonus minutes stored for an
                // earlier day, adding 10 today gives 10, not 25.
                if (!string.Equals(o.BonusDate, today, StringComparison.Ordinal))
                {
                    o.BonusMinutes = 0;
                    o.BonusDate = today;
                }

                o.BonusMinutes += minutes;
                RemoteOverrideStore.Save(overrides);
                _logger.LogInformation("Remote addMinutes {Minutes} for {User} (bonus today now {Bonus})",
                    minutes, userName, o.BonusMinutes);
                break;
            }

            default:
                _logger.LogWarning("Unknown remote command type: {Type}", cmd.Type);
                break;
        }
    }

    /// <summary>
    /// Returns the parsed time in UTC, or the fallback in UTC when the text is blank or does not
    /// parse. A time in the past is accepted as it is.
    /// </summary>
    private static DateTimeOffset ParseUntilOrDefault(string? untilUtc, DateTimeOffset fallback)
    {
        if (!string.IsNullOrWhiteSpace(untilUtc) &&
            DateTimeOffset.TryParse(untilUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
        {
            return parsed.ToUniversalTime();
        }

        return fallback.ToUniversalTime();
    }

    /// <summary>
    /// Formats to whole seconds with a literal Z, so fractional seconds are dropped.
    /// </summary>
    private static string FormatUtc(DateTimeOffset dto) =>
        dto.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    private static string? ReadString(JsonElement payload, string name)
    {
        if (!TryGetProp(payload, name, out var value))
        {
            return null;
        }

        // A value that is present but not a JSON string, such as a number, gives null.
        return value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    /// <summary>
    /// Accepts a JSON number or a numeric string parsed with invariant culture. Missing or other
    /// values give 0, which addminutes treats as invalid.
    /// </summary>
    private static double ReadDouble(JsonElement payload, string name)
    {
        if (!TryGetProp(payload, name, out var value))
        {
            return 0;
        }

        return value.ValueKind switch
        {
            JsonValueKind.Number => value.GetDouble(),
            JsonValueKind.String when double.TryParse(value.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var d) => d,
            _ => 0,
        };
    }

    /// <summary>
    /// An exact name match is tried first, then a case-insensitive scan that returns the first
    /// matching property in document order. A payload that is not an object finds nothing.
    /// </summary>
    private static bool TryGetProp(JsonElement payload, string name, out JsonElement prop)
    {
        prop = default;
        if (payload.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        if (payload.TryGetProperty(name, out prop))
        {
            return true;
        }

        foreach (var p in payload.EnumerateObject())
        {
            if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                prop = p.Value;
                return true;
            }
        }

        return false;
    }
}
