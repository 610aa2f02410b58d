using System.Globalization;
using System.Text;
using System.Text.Json;
using NSec.Cryptography;

namespace TimeControl.Shared.Remote;

/// <summary>
/// Device-side verification of a server-delivered security command or settings change. The
/// envelope wire format is <c>base64url(PayloadBytes) + "." + base64url(Ed25519Sign(PayloadBytes))</c>;
/// the Ed25519 public key is 32 bytes, base64url encoded.
/// </summary>
public static class RemoteCommandVerifier
{
    /// <summary>
    /// End of the legacy unsigned-envelope compatibility grace. From this point on, unsigned
    /// commands and settings are refused.
    /// </summary>
    public static readonly DateTimeOffset UnsignedCompatibilityEndsUtc = new(2027, 1, 31, 0, 0, 0, TimeSpan.Zero);

    /// <summary>Build-time Ed25519 public key (bare base64url). Left blank in source.</summary>
    public const string ProductionCommandPublicKey = "";

    /// <summary>Verifies an Ed25519-signed security command envelope. <paramref name="lastSeq"/> is
    /// the per-machine high-water mark of already-applied command sequences; a command with
    /// seq &lt;= lastSeq is a replay. An unsigned command is only accepted inside the
    /// compatibility grace window.</summary>
    public static Result Check(RemoteCommandDto cmd, string machineId, long lastSeq, DateTimeOffset now,
        string? publicKeyBase64Url = null)
    {
        // A null key is treated as empty, which fails every signed envelope.
        var keyB64 = publicKeyBase64Url ?? "";
        if (string.IsNullOrWhiteSpace(cmd.Envelope))
        {
            // An unsigned command is applied with seq 0 before the cutoff and refused from then
            // on.
            return now < UnsignedCompatibilityEndsUtc
                ? new Result(RemoteCommandOutcome.Apply, 0, "unsigned (compatibility window)")
                : new Result(RemoteCommandOutcome.BadSignature, 0, "unsigned command after compatibility window");
        }

        if (string.IsNullOrWhiteSpace(keyB64))
            return new Result(RemoteCommandOutcome.BadSignature, 0, "no verification key configured");
        if (!TryVerify(cmd.Envelope!, keyB64, out var p))
            return new Result(RemoteCommandOutcome.BadSignature, 0, "invalid signature");

        // A missing or non-integer seq becomes 0, which is a replay whenever lastSeq is 0 or more.
        var seq = p.TryGetProperty("seq", out var sq) && sq.TryGetInt64(out var sn) ? sn : 0;
        // Str returns "" for a missing or non-string field, so an absent field never matches a
        // non-empty value.
        if (!Str(p, "kind").Equals("command", StringComparison.Ordinal)
            || !Str(p, "machineId").Equals(machineId, StringComparison.OrdinalIgnoreCase)
            || !Str(p, "commandId").Equals(cmd.CommandId, StringComparison.OrdinalIgnoreCase)
            // Bind the signed `type` to the outer (wire-transported, unsigned) `type` so a captured
            // signed envelope cannot be relabelled as a different command type.
            || !Str(p, "type").Equals(cmd.Type, StringComparison.OrdinalIgnoreCase))
            return new Result(RemoteCommandOutcome.Reject, seq, "command does not match this device");
        // A missing or unparseable expiry rejects, and so does an expiry exactly equal to now.
        if (!DateTimeOffset.TryParse(Str(p, "expiresUtc"), CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var exp) || exp <= now)
            return new Result(RemoteCommandOutcome.Reject, seq, "expired");
        // Checked last, so a wrong-device or expired command reports Reject even if it is also
        // replayed. Example: with lastSeq 41, seq 41 is Replay and 42 is Apply.
        if (seq <= lastSeq)
            return new Result(RemoteCommandOutcome.Replay, seq, "replayed");
        return new Result(RemoteCommandOutcome.Apply, seq, "verified");
    }

    /// <summary>Verifies a settings snapshot / per-machine settings push: envelope must verify,
    /// bind to this machine, and carry a version strictly greater than the highest already seen.
    /// Returns the verified inner settings object cloned out of the signed envelope. After the
    /// compatibility cutoff an unsigned envelope is refused; <paramref name="plain"/> (the wire's
    /// unsigned value) is returned only inside the grace window.</summary>
    public static JsonElement? CheckSettings(string? envelope, JsonElement? plain, string machineId,
        ref long lastVersion, DateTimeOffset now, string? publicKeyBase64Url = null)
    {
        var keyB64 = publicKeyBase64Url ?? "";
        if (string.IsNullOrWhiteSpace(envelope))
        {
            // No envelope at all: only the compatibility window may fall back to the plain field.
            if (now >= UnsignedCompatibilityEndsUtc) return null;
            return plain;
        }

        if (string.IsNullOrWhiteSpace(keyB64)) return null;
        if (!TryVerify(envelope!, keyB64, out var p)
            || !Str(p, "kind").Equals("settings", StringComparison.Ordinal)
            || !Str(p, "machineId").Equals(machineId, StringComparison.OrdinalIgnoreCase)
            || !p.TryGetProperty("version", out var v) || !v.TryGetInt64(out var ver)
            || !p.TryGetProperty("settings", out var s))
            return null;
        // Equal versions are refused, and lastVersion moves only on success. Example: with 7
        // stored, version 7 returns null; version 8 returns the settings and stores 8.
        if (ver <= lastVersion) return null;
        lastVersion = ver;
        return s.Clone();
    }

    internal static bool TryVerify(string envelope, string keyBase64Url, out JsonElement payload)
    {
        payload = default;
        // Exactly one dot is required. More or fewer parts fail.
        var parts = envelope.Split('.');
        if (parts.Length != 2) return false;
        try
        {
            var key = PublicKey.Import(SignatureAlgorithm.Ed25519, B64Url(keyBase64Url),
                KeyBlobFormat.RawPublicKey);
            var msg = B64Url(parts[0]);
            if (!SignatureAlgorithm.Ed25519.Verify(key, msg, B64Url(parts[1]))) return false;
            using var doc = JsonDocument.Parse(msg);
            // Clone is required because the document is disposed when this block ends.
            payload = doc.RootElement.Clone();
            return true;
        }
        catch { return false; }
    }

    private static string Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static byte[] B64Url(string text)
    {
        var b64 = text.Replace('-', '+').Replace('_', '/');
        // Restores stripped padding: a length remainder of 2 adds "==" and 3 adds "=". A remainder
        // of 1 gets nothing, and decoding throws.
        var pad = (b64.Length % 4) switch { 2 => "==", 3 => "=", _ => "" };
        return Convert.FromBase64String(b64 + pad);
    }

    public sealed record Result(RemoteCommandOutcome Outcome, long Seq, string Reason);
}
