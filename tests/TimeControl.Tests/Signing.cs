/*
 * Holds one fresh Ed25519 key per instance and exposes its raw public key. Envelope signs the
 * UTF-8 JSON of a payload, with both parts base64url-encoded without padding. Dispose frees the
 * key.
 */
using System.Text;
using System.Text.Json;
using NSec.Cryptography;

namespace TimeControl.Tests;

/// <summary>Signs envelopes the way the server does: base64url(payload) + "." + base64url(Ed25519 signature).</summary>
public sealed class Signing : IDisposable
{
    private readonly Key _key = Key.Create(SignatureAlgorithm.Ed25519);

    public string PublicKey => B64(_key.PublicKey.Export(KeyBlobFormat.RawPublicKey));

    public string Envelope(object payload)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload));
        return B64(bytes) + "." + B64(SignatureAlgorithm.Ed25519.Sign(_key, bytes));
    }

    private static string B64(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public void Dispose() => _key.Dispose();
}
