using System.Text.Json;
using System.Text.Json.Serialization;

namespace TimeControl.Shared.Licensing;

public sealed class SignedLicensePayload
{
    [JsonPropertyName("v")]
    public int V { get; set; } = 2;

    [JsonPropertyName("product")]
    public string Product { get; set; } = "PCTimeGatekeeper";

    [JsonPropertyName("kind")]
    public string Kind { get; set; } = "paid";

    [JsonPropertyName("machineId")]
    public string MachineId { get; set; } = "";

    [JsonPropertyName("machineIdAlg")]
    public string MachineIdAlg { get; set; } = "tc-v1-sha256-16";

    [JsonPropertyName("licenseId")]
    public string LicenseId { get; set; } = "";

    [JsonPropertyName("entitlementId")]
    public string EntitlementId { get; set; } = "";

    [JsonPropertyName("notBefore")]
    public string NotBefore { get; set; } = "";

    [JsonPropertyName("notAfter")]
    public string NotAfter { get; set; } = "";

    [JsonPropertyName("lastValidatedUtc")]
    public string LastValidatedUtc { get; set; } = "";

    [JsonPropertyName("graceDays")]
    public int GraceDays { get; set; } = 14;
}

/// <summary>Editable via activation.json.</summary>
public sealed class ActivationConfig
{
    public string? BaseUrl { get; set; }

    public string? PublicKeyBase64Url { get; set; }

    public string? BuyUrl { get; set; }
}

public static class ActivationSettingsStore
{
    public const string DefaultsFileName = "activation.defaults.json";

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };

    public static ActivationConfig Load()
    {
        StoragePaths.EnsureDirectories();
        var fromProgramData = TryRead(StoragePaths.ActivationConfigFile);
        var bundledPath = Path.Combine(AppContext.BaseDirectory, DefaultsFileName);
        var bundled = TryRead(bundledPath);

        var merged = new ActivationConfig
        {
            BaseUrl = FirstNonEmpty(fromProgramData?.BaseUrl,
                                    bundled?.BaseUrl,
                                    "https://license.vendor.example"),
            PublicKeyBase64Url = FirstNonEmpty(bundled?.PublicKeyBase64Url,
                                                fromProgramData?.PublicKeyBase64Url),
            BuyUrl = FirstNonEmpty(fromProgramData?.BuyUrl,
                                   bundled?.BuyUrl,
                                   "https://www.vendor.example/pricing")
        };

        return merged;
    }

    public static void Save(ActivationConfig config)
    {
        StoragePaths.EnsureDirectories();
        var json = JsonSerializer.Serialize(config, JsonOptions);
        File.WriteAllText(StoragePaths.ActivationConfigFile, json);
        ProgramDataAcl.EnsureSecure();
    }

    /// <summary>Caches the verify public key in activation.json.</summary>
    public static void PersistPublicKeyCache(string publicKeyBase64Url)
    {
        if (string.IsNullOrWhiteSpace(publicKeyBase64Url))
        {
            return;
        }

        var newKey = publicKeyBase64Url.Trim();
        var existing = TryRead(StoragePaths.ActivationConfigFile) ?? new ActivationConfig();
        if (string.Equals(existing.PublicKeyBase64Url, newKey, StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace(existing.BaseUrl))
        {
            return;
        }

        existing.PublicKeyBase64Url = newKey;

        if (string.IsNullOrWhiteSpace(existing.BaseUrl))
        {
            existing.BaseUrl = ResolveBaseUrl();
        }

        if (string.IsNullOrWhiteSpace(existing.BuyUrl))
        {
            existing.BuyUrl = ResolveBuyUrl();
        }

        Save(existing);
    }

    public static string ResolveBaseUrl(ActivationConfig? config = null)
    {
        config ??= Load();
        return string.IsNullOrWhiteSpace(config.BaseUrl) ? "https://license.vendor.example".TrimEnd('/') : config.BaseUrl.Trim().TrimEnd('/');
    }

    /// <summary>Verify key for this install: bundled activation.defaults.json first, then the cached activation.json value.</summary>
    public static string? ResolvePublicKey(ActivationConfig? config = null)
    {
        config ??= Load();
        return string.IsNullOrWhiteSpace(config.PublicKeyBase64Url) ? null : config.PublicKeyBase64Url.Trim();
    }

    /// <summary>Purchase / pricing URL: activation.json BuyUrl first, then bundled default, else null (caller may use a hard default).</summary>
    public static string? ResolveBuyUrl(ActivationConfig? config = null)
    {
        config ??= Load();
        var persisted = config.BuyUrl?.Trim();
        return string.IsNullOrWhiteSpace(persisted) ? null : persisted;
    }

    private static ActivationConfig? TryRead(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            return JsonSerializer.Deserialize<ActivationConfig>(File.ReadAllText(path), JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (var v in values)
        {
            if (!string.IsNullOrWhiteSpace(v))
            {
                return v.Trim();
            }
        }

        return null;
    }
}
