/*
 * Keeps an HMAC-stamped record of the last wall-clock time, the last Environment.TickCount64
 * reading and the last accepted date key. CommitTick measures elapsed session minutes from tick
 * deltas, checks for wall-clock and date moves backward, and writes the record back; Peek only
 * reads it and checks the date. A tamper flag persists across calls until ClearTamper, and while
 * it is set the accepted date does not advance and usage-day resets are refused.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace TimeControl.Shared;

public sealed class ClockGuardRecord
{
    public string? LastWallUtc { get; set; }
    /// <summary>
    /// Millisecond tick count at the last commit; 0 means there is no baseline yet, so the next
    /// CommitTick credits only five seconds.
    /// </summary>
    public long LastTickMs { get; set; }
    /// <summary>
    /// This is a yyyy-MM-dd key; the fixed width makes ordinal string comparison match calendar
    /// order.
    /// </summary>
    public string? LastTrustedDate { get; set; }
    public bool TamperDetected { get; set; }
    public string? TamperReason { get; set; }
    public string? TamperDetectedUtc { get; set; }
    public string? Integrity { get; set; }
}

public sealed class ClockGuardSnapshot
{
    public string TrustedDateKey { get; init; } = CalendarDates.TodayKey();
    public bool TamperDetected { get; init; }
    public string? TamperReason { get; init; }
    public bool AllowUsageDayReset { get; init; }
}

public sealed class ClockGuardResult
{
    public required double ElapsedMinutes { get; init; }
    public string TrustedDateKey { get; init; } = CalendarDates.TodayKey();
    public bool TamperDetected { get; init; }
    public string? TamperReason { get; init; }
    public bool AllowUsageDayReset { get; init; }
}

/// <summary>
/// Protects session countdown from wall-clock manipulation (backdating the PC clock).
/// Uses monotonic tick deltas for time while the PC stays on; CalendarDates is usage-day labels only.
/// </summary>
public sealed class ClockGuard
{
    /// <summary>
    /// Backward wall-clock moves of this many seconds or fewer are not flagged.
    /// </summary>
    private const int RollbackToleranceSeconds = 90;

    private static readonly byte[] MacKey = "TimeControl.ClockGuard.v1"u8.ToArray();

    /// <summary>
    /// Reads without writing and checks only the date key, not ticks. A today earlier than the
    /// stored date is reported as tampering, with the stored date kept, and a reset is allowed only
    /// when no tamper flag is stored.
    /// </summary>
    public ClockGuardSnapshot Peek()
    {
        var record = Load();
        var today = CalendarDates.TodayKey();
        var last = string.IsNullOrWhiteSpace(record.LastTrustedDate)
            ? today
            : record.LastTrustedDate;
        var tamper = record.TamperDetected;
        var reason = record.TamperReason;

        if (string.CompareOrdinal(today, last) < 0)
        {
            tamper = true;
            reason ??= $"System date rolled back from {last} to {today}.";
            return new ClockGuardSnapshot
            {
                TrustedDateKey = last,
                TamperDetected = true,
                TamperReason = reason,
                AllowUsageDayReset = false
            };
        }

        var trusted = string.CompareOrdinal(today, last) > 0 ? today : last;
        return new ClockGuardSnapshot
        {
            TrustedDateKey = trusted,
            TamperDetected = tamper,
            TamperReason = reason,
            AllowUsageDayReset = !tamper
        };
    }

    public ClockGuardResult CommitTick(double maxElapsedMinutes = 2)
    {
        StoragePaths.EnsureDirectories();
        var nowUtc = DateTimeOffset.UtcNow;
        var nowTick = Environment.TickCount64;
        var record = Load();

        var tamper = record.TamperDetected;
        var reason = record.TamperReason;
        double elapsedMinutes;

        if (record.LastTickMs > 0)
        {
            var deltaMs = nowTick - record.LastTickMs;
            // A tick count below the stored one, as after a restart resets the counter, is
            // credited as five seconds.
            if (deltaMs < 0)
            {
                deltaMs = 5000;
            }

            // Elapsed time comes from the tick delta, capped per call: 90,000 ms gives 1.5
            // minutes, while 600,000 ms with the default cap gives 2.
            elapsedMinutes = Math.Clamp(deltaMs / 60_000.0, 0, maxElapsedMinutes);

            if (!string.IsNullOrWhiteSpace(record.LastWallUtc) &&
                DateTimeOffset.TryParse(
                    record.LastWallUtc,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out var lastWall))
            {
                var wallDelta = nowUtc - lastWall.ToUniversalTime();
                // Flags tampering when the wall clock is more than 90 seconds behind the last
                // stored time while ticks advanced more than a second. For example, a clock set
                // back 10 minutes after 60 s of ticks gives a delta of -540 s.
                if (wallDelta.TotalSeconds < -RollbackToleranceSeconds && deltaMs > 1000)
                {
                    tamper = true;
                    reason = $"System clock moved backward by {Math.Abs(wallDelta.TotalMinutes):0.#} minutes while the PC kept running.";
                }
            }
        }
        else
        {
            // On the first commit there is no stored tick, so only five seconds are credited.
            elapsedMinutes = 5.0 / 60.0;
        }

        var today = CalendarDates.TodayKey();
        var trustedDate = record.LastTrustedDate;
        var allowDayReset = false;

        // With no stored date, today is adopted. A later today replaces the stored date only when
        // there is no tampering, an earlier today counts as tampering, and the same day permits a
        // reset unless the record is flagged.
        if (string.IsNullOrWhiteSpace(trustedDate))
        {
            trustedDate = today;
            allowDayReset = !tamper;
        }
        else if (string.CompareOrdinal(today, trustedDate) > 0)
        {
            if (!tamper)
            {
                trustedDate = today;
                allowDayReset = true;
            }
        }
        else if (string.CompareOrdinal(today, trustedDate) < 0)
        {
            tamper = true;
            reason ??= $"System date rolled back from {trustedDate} to {today}.";
        }
        else
        {
            allowDayReset = !tamper;
        }

        // The detection time is stamped only on the call that first sets the flag.
        if (tamper && !record.TamperDetected)
        {
            record.TamperDetectedUtc = nowUtc.ToString("o");
        }

        record.LastWallUtc = nowUtc.ToString("o");
        record.LastTickMs = nowTick;
        record.LastTrustedDate = trustedDate;
        record.TamperDetected = tamper;
        record.TamperReason = reason;
        // The integrity value is computed last because the hash covers the fields assigned above.
        record.Integrity = ComputeIntegrity(record);

        JsonFileStore.Write(StoragePaths.ClockGuardFile, record);

        return new ClockGuardResult
        {
            ElapsedMinutes = elapsedMinutes,
            TrustedDateKey = trustedDate,
            TamperDetected = tamper,
            TamperReason = reason,
            AllowUsageDayReset = allowDayReset && string.Equals(today, trustedDate)
        };
    }

    /// <summary>
    /// Clears the flag and resets the wall time, ticks and date to now, so the next CommitTick
    /// measures from this call.
    /// </summary>
    public void ClearTamper()
    {
        var record = Load();
        record.TamperDetected = false;
        record.TamperReason = null;
        record.TamperDetectedUtc = null;
        record.LastWallUtc = DateTimeOffset.UtcNow.ToString("o");
        record.LastTickMs = Environment.TickCount64;
        record.LastTrustedDate = CalendarDates.TodayKey();
        record.Integrity = ComputeIntegrity(record);
        JsonFileStore.Write(StoragePaths.ClockGuardFile, record);
    }

    private static ClockGuardRecord Load()
    {
        if (!File.Exists(StoragePaths.ClockGuardFile))
        {
            return new ClockGuardRecord();
        }

        var record = JsonFileStore.Read(StoragePaths.ClockGuardFile, static () => new ClockGuardRecord());
        if (!VerifyIntegrity(record))
        {
            // A record that fails verification is replaced by a flagged one that keeps only its
            // date. With ticks at zero, the next commit starts a fresh baseline.
            return new ClockGuardRecord
            {
                TamperDetected = true,
                TamperReason = "Clock guard file was modified or corrupted.",
                TamperDetectedUtc = DateTimeOffset.UtcNow.ToString("o"),
                LastTrustedDate = record.LastTrustedDate ?? CalendarDates.TodayKey()
            };
        }

        return record;
    }

    private static string ComputeIntegrity(ClockGuardRecord record)
    {
        var payload =
            $"{record.LastWallUtc}|{record.LastTickMs}|{record.LastTrustedDate}|{record.TamperDetected}|{record.TamperReason}|{record.TamperDetectedUtc}";
        using var hmac = new HMACSHA256(MacKey);
        var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload));
        // The hex output is 64 characters; the first 32, which cover 16 bytes of the hash, are
        // stored.
        return Convert.ToHexString(hash)[..32];
    }

    private static bool VerifyIntegrity(ClockGuardRecord record)
    {
        if (string.IsNullOrWhiteSpace(record.Integrity))
        {
            // A missing stamp is accepted only on a blank record with no wall time and zero ticks.
            return string.IsNullOrWhiteSpace(record.LastWallUtc) && record.LastTickMs == 0;
        }

        var expected = ComputeIntegrity(record);
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(expected),
            Encoding.UTF8.GetBytes(record.Integrity));
    }
}
