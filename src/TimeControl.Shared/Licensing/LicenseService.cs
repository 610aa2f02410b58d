/*
 * Works out the license state from a sealed record in license.json and talks to the activation
 * server to change it. GetState works offline: a paid blob that verifies against the public key
 * and names this machine comes first. Otherwise a server-confirmed trial start gives a timed
 * trial. RefreshOnlineAsync and ActivateAsync first try to cache a verifying public key, then call
 * the server. On success they rewrite the record with a fresh integrity value and apply the folder
 * permissions again.
 */
using System.Globalization;
using System.Text.Json;
using TimeControl.Shared.Localization;
using TimeControl.Shared.Remote;

namespace TimeControl.Shared.Licensing;

/// <summary>
/// The license check: a 3-day trial started online once per PC, or a paid license (a signed blob bound to this
/// machine) that works offline for its grace days after the last online validation. The record lives in
/// license.json, sealed by <see cref="LicenseCrypto"/>; a record that fails that check counts as none.
/// </summary>
public sealed class LicenseService
{
    public const int TrialDays = 3;

    private readonly ActivationClient _client = new();
    /// <summary>
    /// Kept per instance by TryRefreshOnlineIfDue; MinValue makes the first call go online.
    /// </summary>
    private DateTimeOffset _lastOnlineCheckUtc = DateTimeOffset.MinValue;

    public LicenseState GetState()
    {
        var now = DateTimeOffset.UtcNow;
        var machineId = MachineIdentity.GetMachineId();
        var record = LoadRecord();
        var paid = ReadPaidLicense(record, machineId);
        if (paid is not null)
        {
            // The record cannot be null here, because ReadPaidLicense returns null for a null
            // record.
            var masked = Mask(record!.LicenseKey);
            var valid = IsWithin(paid, now);
            return new LicenseState
            {
                Kind = valid ? LicenseKind.Paid : LicenseKind.Expired,
                LicenseKeyMasked = masked,
                MachineId = machineId,
                Summary = valid ? UiText.Format("LicensedSummary", masked) : UiText.Get("LicenseNotOp"),
            };
        }

        // Only the server's trial start counts here; the local TrialStartedUtc is not read, so a
        // missing record or a missing server date means no trial.
        if (!TryParseUtc(record?.ServerTrialStartedUtc, out var started))
        {
            return new LicenseState { Kind = LicenseKind.None, MachineId = machineId, Summary = UiText.Get("TrialNeedInternet") };
        }

        var ends = started.AddDays(TrialDays);
        // Partial days round up, so 1.2 days left shows as 2; with 0.5 days past the end,
        // Ceiling(-0.5) is 0, which is not above 0, so the state is Expired.
        var daysLeft = (int)Math.Ceiling((ends - now).TotalDays);
        return new LicenseState
        {
            Kind = daysLeft > 0 ? LicenseKind.Trial : LicenseKind.Expired,
            TrialStartedUtc = started,
            TrialEndsUtc = ends,
            TrialDaysRemaining = Math.Max(0, daysLeft),
            MachineId = machineId,
            Summary = daysLeft > 0 ? UiText.Format("TrialSummary", daysLeft) : UiText.Get("TrialExpired"),
        };
    }

    public void TryRefreshOnlineIfDue(TimeSpan interval)
    {
        var now = DateTimeOffset.UtcNow;
        // Calls made closer together than the interval return at once without using the network.
        if (now - _lastOnlineCheckUtc < interval)
            return;

        // The time is stamped before the call, so a failing check also waits a full interval.
        _lastOnlineCheckUtc = now;
        try
        {
            RefreshOnlineAsync().GetAwaiter().GetResult();
        }
        catch
        {
            // Offline: the stored record decides until the next check.
        }
    }

    /// <summary>Validates a paid license online, else starts (or picks up) this PC's trial. Returns the server's answer.</summary>
    public async Task<string> RefreshOnlineAsync(CancellationToken cancellationToken = default)
    {
        var baseUrl = await PrepareServerAsync(cancellationToken).ConfigureAwait(false);
        var machineId = MachineIdentity.GetMachineId();
        var record = LoadRecord() ?? new LicenseRecord();
        // A stored blob means a paid license: it is validated, and no trial is registered even if
        // the validation fails.
        if (!string.IsNullOrWhiteSpace(record.LicenseBlob))
        {
            var validated = await _client.ValidateAsync(baseUrl, machineId, record.LicenseBlob!, cancellationToken).ConfigureAwait(false);
            if (validated.Success)
            {
                // On success the server's returned blob replaces the stored one; a failed
                // validation keeps the old blob.
                record.LicenseBlob = validated.LicenseBlob;
                SaveRecord(record);
            }

            return validated.Message;
        }

        var trial = await _client.RegisterTrialAsync(baseUrl, machineId, cancellationToken).ConfigureAwait(false);
        if (trial.Success)
        {
            record.ServerTrialStartedUtc = trial.TrialStartedUtc;
            // The local start time is set only the first time and is kept on later refreshes.
            record.TrialStartedUtc ??= DateTimeOffset.UtcNow.ToString("o");
            SaveRecord(record);
        }

        return trial.Message;
    }

    /// <summary>Activates this PC with an entitlement token bought on the website and stores the license.</summary>
    public async Task<ActivationOnlineResult> ActivateAsync(string entitlementToken, CancellationToken cancellationToken = default)
    {
        var baseUrl = await PrepareServerAsync(cancellationToken).ConfigureAwait(false);
        var machineId = MachineIdentity.GetMachineId();
        var result = await _client.ActivateAsync(baseUrl, machineId, entitlementToken, cancellationToken).ConfigureAwait(false);
        if (result.Success)
        {
            var record = LoadRecord() ?? new LicenseRecord();
            record.LicenseBlob = result.LicenseBlob;
            record.LicenseKey = entitlementToken.Trim();
            record.LicensedMachineId = machineId;
            SaveRecord(record);
        }

        return result;
    }

    private async Task<string> PrepareServerAsync(CancellationToken cancellationToken)
    {
        var baseUrl = ActivationSettingsStore.ResolveBaseUrl();
        // The key is fetched only when none resolves locally; a failed fetch caches nothing, and
        // the base URL is still returned.
        if (ActivationSettingsStore.ResolvePublicKey() is null &&
            await _client.TryGetVerifyPublicKeyAsync(baseUrl, cancellationToken).ConfigureAwait(false) is { } key)
        {
            ActivationSettingsStore.PersistPublicKeyCache(key);
        }

        return baseUrl;
    }

    private static SignedLicensePayload? ReadPaidLicense(LicenseRecord? record, string machineId)
    {
        var key = ActivationSettingsStore.ResolvePublicKey();
        // Without a blob, a key or a valid signature there is no paid license, and GetState goes
        // on to the trial.
        if (record is null || string.IsNullOrWhiteSpace(record.LicenseBlob) || key is null ||
            !RemoteCommandVerifier.TryVerify(record.LicenseBlob!, key, out var signed))
            return null;

        var payload = signed.Deserialize<SignedLicensePayload>();
        // The payload must name this product, be of kind "paid" and carry this machine's id,
        // compared ignoring case.
        return payload is not null &&
               payload.Product == "PCTimeGatekeeper" &&
               payload.Kind == "paid" &&
               string.Equals(payload.MachineId, machineId, StringComparison.OrdinalIgnoreCase)
            ? payload
            : null;
    }

    /// <summary>
    /// Valid only between NotBefore and NotAfter and within GraceDays of the last online
    /// validation; validated on day 10 with 7 grace days, it lapses after day 17. An unreadable
    /// date makes the license invalid.
    /// </summary>
    private static bool IsWithin(SignedLicensePayload payload, DateTimeOffset now) =>
        TryParseUtc(payload.NotBefore, out var notBefore) && now >= notBefore &&
        TryParseUtc(payload.NotAfter, out var notAfter) && now <= notAfter &&
        TryParseUtc(payload.LastValidatedUtc, out var validated) && now <= validated.AddDays(payload.GraceDays);

    private static LicenseRecord? LoadRecord()
    {
        if (!File.Exists(StoragePaths.LicenseFile))
            return null;

        var record = JsonFileStore.Read(StoragePaths.LicenseFile, static () => new LicenseRecord());
        return LicenseCrypto.VerifyIntegrity(record) ? record : null;
    }

    private static void SaveRecord(LicenseRecord record)
    {
        // The integrity value is computed after all other fields are set, so it must be the last
        // change before writing.
        record.Integrity = LicenseCrypto.ComputeIntegrity(record);
        JsonFileStore.Write(StoragePaths.LicenseFile, record);
        ProgramDataAcl.EnsureSecure();
    }

    /// <summary>
    /// Invariant culture with RoundtripKind reads ISO 8601 "o" strings such as the one written for
    /// TrialStartedUtc.
    /// </summary>
    private static bool TryParseUtc(string? text, out DateTimeOffset value) =>
        DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out value);

    private static string Mask(string? key)
    {
        var k = key?.Trim() ?? string.Empty;
        // Keys of up to 8 characters become all bullets; longer ones keep their first and last
        // four, so "ABCD1234WXYZ" becomes "ABCD…WXYZ".
        return k.Length <= 8 ? new string('•', k.Length) : $"{k[..4]}…{k[^4..]}";
    }
}
