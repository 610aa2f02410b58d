using System.Security.Cryptography;
using System.Text;

namespace TimeControl.Shared.Licensing;

/// <summary>
/// HMAC-SHA256 integrity tag for the persisted license record, with fallbacks for older payload layouts and keys.
/// </summary>
public static class LicenseCrypto
{
    private static readonly byte[] LicenseFileIntegrityKey =
        "REPLACE-WITH-32-BYTE-KEY-CURRENT"u8.ToArray();

    private static readonly byte[] LegacyFileIntegrityKey =
        "REPLACE-WITH-32-BYTE-KEY-LEGACY!"u8.ToArray();

    public static string ComputeIntegrity(LicenseRecord record)
    {
        var payload = $"{record.ServerTrialStartedUtc}|{record.TrialStartedUtc}|{record.LicenseKey}|{record.LicenseBlob}|{record.LicensedMachineId}|PCTimeGatekeeper";
        var full = ComputeHexMac(LicenseFileIntegrityKey, payload);
        return full.Length >= 32 ? full[..32] : full;
    }

    public static bool VerifyIntegrity(LicenseRecord record)
    {
        if (string.IsNullOrWhiteSpace(record.Integrity))
        {
            return false;
        }

        if (FixedEquals(ComputeIntegrity(record), record.Integrity))
        {
            return true;
        }

        var payloadNoBlob = $"{record.TrialStartedUtc}|{record.LicenseKey}|{record.LicensedMachineId}|PCTimeGatekeeper";
        if (FixedEquals(ComputeHexMac(LicenseFileIntegrityKey, payloadNoBlob)[..32], record.Integrity))
        {
            return true;
        }

        if (FixedEquals(ComputeHexMac(LegacyFileIntegrityKey, payloadNoBlob)[..32], record.Integrity))
        {
            return true;
        }

        var legacyPayload = $"{record.TrialStartedUtc}|{record.LicenseKey}|{record.LicenseBlob}|{record.LicensedMachineId}|PCTimeGatekeeper";
        return FixedEquals(ComputeHexMac(LegacyFileIntegrityKey, legacyPayload)[..32], record.Integrity);
    }

    private static string ComputeHexMac(byte[] key, string payload)
    {
        using var hmac = new HMACSHA256(key);
        return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload)));
    }

    private static bool FixedEquals(string a, string b)
    {
        var ba = Encoding.UTF8.GetBytes(a.ToUpperInvariant());
        var bb = Encoding.UTF8.GetBytes(b.ToUpperInvariant());
        return ba.Length == bb.Length && CryptographicOperations.FixedTimeEquals(ba, bb);
    }
}
