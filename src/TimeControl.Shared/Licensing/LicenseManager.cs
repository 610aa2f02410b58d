using System.Security.Cryptography;
using System.Text.Json;

namespace TimeControl.Shared.Licensing;

public sealed class LicenseState
{
    public LicenseKind Kind { get; init; }

    public DateTimeOffset? TrialStartedUtc { get; init; }

    public DateTimeOffset? TrialEndsUtc { get; init; }

    public int TrialDaysRemaining { get; init; }

    public string? LicenseKeyMasked { get; init; }

    public string MachineId { get; init; } = string.Empty;

    public string Summary { get; init; } = string.Empty;

    public bool IsOperational =>
        Kind is LicenseKind.Trial or LicenseKind.Paid;
}

/// <summary>
/// Persisted license record.
/// </summary>
public sealed class LicenseRecord
{
    public int SchemaVersion { get; set; } = 2;

    /// <summary>Trial start reported by the licensing server (UTC ISO 8601).</summary>
    public string? ServerTrialStartedUtc { get; set; }

    /// <summary>Local trial start (UTC ISO 8601).</summary>
    public string? TrialStartedUtc { get; set; }

    public string? LicenseBlob { get; set; }

    public string? LicenseKey { get; set; }

    public string? LicensedMachineId { get; set; }

    public string? Integrity { get; set; }
}
