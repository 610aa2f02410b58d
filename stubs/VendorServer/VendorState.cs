// STAND-IN for the vendor's server: its in-memory state. SubscriptionActive (billing) answers false unless a
// test's own in-process call sets it; no endpoint changes it.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using NSec.Cryptography;

public sealed class VendorState
{
    private readonly Key _commandKey = Key.Create(SignatureAlgorithm.Ed25519);
    private readonly ConcurrentDictionary<string, byte> _nonces = new();

    public bool SubscriptionActive { get; set; }
    public ConcurrentDictionary<string, Pairing> Pairings { get; } = new();
    public ConcurrentDictionary<string, Device> Devices { get; } = new(StringComparer.OrdinalIgnoreCase);
    public string CommandVerifyPublicKey => B64Url(_commandKey.PublicKey.Export(KeyBlobFormat.RawPublicKey));

    public object StartPairing(string machineId, string publicKeySpki)
    {
        var code = string.Concat(Enumerable.Range(0, 8).Select(_ => "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[RandomNumberGenerator.GetInt32(32)]));
        var pairing = new Pairing(code, machineId, publicKeySpki, DateTimeOffset.UtcNow.AddMinutes(15));
        Pairings[code] = pairing;
        return new { pairingCode = code, expiresUtc = pairing.ExpiresUtc.ToString("o") };
    }

    public Device Link(Pairing pairing)
    {
        Pairings.TryRemove(pairing.Code, out _);
        var device = new Device
        {
            MachineId = pairing.MachineId,
            PublicKeySpki = pairing.PublicKeySpki,
            AccountEmail = pairing.AccountEmail,
            Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)),
        };
        Devices[device.MachineId] = device;
        return device;
    }

    /// <summary>X-TC-* headers: the device's ECDSA signature over RemoteDeviceKey's string, fresh and not replayed.</summary>
    public bool CheckSignature(Device device, HttpRequest request, byte[] body)
    {
        var timestamp = request.Headers["X-TC-Timestamp"].ToString();
        var nonce = request.Headers["X-TC-Nonce"].ToString();
        if (!long.TryParse(timestamp, out var seconds) || nonce.Length == 0 ||
            Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - seconds) > 300 || !_nonces.TryAdd(nonce, 0))
            return false;

        var sha = Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant();
        var text = $"{request.Method.ToUpperInvariant()}\n{request.Path}\n{timestamp}\n{nonce}\n{sha}";
        try
        {
            using var ec = ECDsa.Create();
            ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(device.PublicKeySpki), out _);
            return ec.VerifyData(Encoding.UTF8.GetBytes(text), Convert.FromBase64String(request.Headers["X-TC-Signature"].ToString()),
                HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    public Command Queue(Device device, string type, JsonObject? payload)
    {
        var seq = ++device.LastSeq;
        var commandId = Guid.NewGuid().ToString("N");
        var command = new Command(commandId, type, payload, DateTimeOffset.UtcNow.ToString("o"), Sign(new
        {
            kind = "command", machineId = device.MachineId, commandId, type, seq,
            expiresUtc = DateTimeOffset.UtcNow.AddDays(1).ToString("o"),
        }));
        device.Commands.Add(command);
        return command;
    }

    public object SetDesiredSettings(Device device, JsonObject? settings)
    {
        var version = ++device.SettingsVersion;
        device.DesiredSettings = settings;
        device.SettingsEnvelope = Sign(new { kind = "settings", machineId = device.MachineId, version, settings });
        return new { version };
    }

    private string Sign(object payload)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        return B64Url(bytes) + "." + B64Url(SignatureAlgorithm.Ed25519.Sign(_commandKey, bytes));
    }

    private static string B64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public sealed record Pairing(string Code, string MachineId, string PublicKeySpki, DateTimeOffset ExpiresUtc)
    {
        public string? AccountEmail { get; set; }
    }

    public sealed record Command(string CommandId, string Type, JsonObject? Payload, string CreatedUtc, string? Envelope);

    public sealed class Device
    {
        public string MachineId { get; init; } = "";
        public string PublicKeySpki { get; init; } = "";
        public string? AccountEmail { get; init; }
        public string Token { get; init; } = "";
        public long LastSeq { get; set; }
        public long SettingsVersion { get; set; }
        public List<Command> Commands { get; } = new();
        public JsonObject? DesiredSettings { get; set; }
        public string? SettingsEnvelope { get; set; }
        public JsonNode? LastUsers { get; set; }
        public JsonNode? LastStatus { get; set; }
        public DateTimeOffset? LastSyncUtc { get; set; }
    }
}
