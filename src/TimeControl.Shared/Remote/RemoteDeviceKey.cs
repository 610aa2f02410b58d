using System;
using System.Security.Cryptography;
using System.Text;

namespace TimeControl.Shared.Remote;

/// <summary>
/// Per-device ECDSA-ключ для подписей HTTP-запросов к серверу.
/// Приватный ключ живёт только на устройстве (remote-device.json, ACL LocalSystem),
/// публичный (SPKI) отдаётся серверу при привязке. Канонизация строки должна
/// побайтно совпадать с TimeControlServer.RemoteAuth.
/// </summary>
public static class RemoteDeviceKey
{
    /// <summary>Сгенерировать пару. privateKeyPkcs8 = PKCS#8, publicKeySpki = SubjectPublicKeyInfo, оба base64.</summary>
    public static (string privateKeyPkcs8, string publicKeySpki) Create()
    {
        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (Convert.ToBase64String(ec.ExportPkcs8PrivateKey()),
                Convert.ToBase64String(ec.ExportSubjectPublicKeyInfo()));
    }

    /// <summary>Каноническая строка: "METHOD\npath\ntimestamp\nnonce\nbodySha256Hex"</summary>
    public static string StringToSign(string method, string path, string timestamp, string nonce, byte[] body)
    {
        var sha = Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant();
        return $"{method.ToUpperInvariant()}\n{path}\n{timestamp}\n{nonce}\n{sha}";
    }

    /// <summary>Подписывает request тремя X-TC-заголовками; тело request.Content уже заполнено.</summary>
    public static void SignRequest(System.Net.Http.HttpRequestMessage request, string privateKeyPkcs8, byte[] body, DateTimeOffset now)
    {
        using var ec = ECDsa.Create();
        ec.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKeyPkcs8), out _);

        var timestamp = now.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture);
        var nonce = Guid.NewGuid().ToString("N");
        var path = request.RequestUri!.AbsolutePath;
        var data = Encoding.UTF8.GetBytes(StringToSign(request.Method.Method, path, timestamp, nonce, body));
        var signature = ec.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);

        request.Headers.Add("X-TC-Timestamp", timestamp);
        request.Headers.Add("X-TC-Nonce", nonce);
        request.Headers.Add("X-TC-Signature", Convert.ToBase64String(signature));
    }
}
