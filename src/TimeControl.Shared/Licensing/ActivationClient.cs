using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using TimeControl.Shared.Localization;

namespace TimeControl.Shared.Licensing;

/// <summary>HTTPS-first licensing activation; non-2xx responses return a localized, client-safe message.</summary>
public sealed class ActivationClient
{
    private readonly HttpClient _http;

    public ActivationClient(HttpClient? httpClient = null)
    {
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
    }

    /// <summary>
    /// GET {baseUrl}/health — optional <c>verifyPublicKey</c> when the user has not pasted a key yet.
    /// </summary>
    public async Task<string?> TryGetVerifyPublicKeyAsync(string baseUrl, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return null;
        }

        try
        {
            var url = baseUrl.TrimEnd('/') + "/health";
            using var response = await _http.GetAsync(url, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
            if (!doc.RootElement.TryGetProperty("verifyPublicKey", out var el))
            {
                return null;
            }

            var s = el.GetString();
            return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        }
        catch
        {
            return null;
        }
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public async Task<ActivationOnlineResult> ActivateAsync(string baseUrl, string machineId, string entitlementToken, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return ActivationOnlineResult.Fail(UiText.Get("ActInvalidRequest"));
        }

        if (string.IsNullOrWhiteSpace(entitlementToken))
        {
            return ActivationOnlineResult.Fail(UiText.Get("ActInvalidEntitlement"));
        }

        var url = baseUrl.TrimEnd('/') + "/v1/activate";
        const string tag = "PCTimeGatekeeper";
        const string appVersion = "1.0.2";
        const string alg = "tc-v1-sha256-16";

        try
        {
            var request = new
            {
                machineId,
                machineIdAlg = alg,
                entitlementToken = entitlementToken.Trim(),
                product = tag,
                appVersion
            };
            using var response = await _http.PostAsJsonAsync(url, request, JsonOptions, cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return ParseActivateResponse(response.StatusCode, body);
        }
        catch (TaskCanceledException)
        {
            return ActivationOnlineResult.Fail(UiText.Get("ActSigningUnavailable"));
        }
        catch (HttpRequestException)
        {
            return ActivationOnlineResult.Fail(UiText.Get("ActSigningUnavailable"));
        }
        catch (Exception ex)
        {
            return ActivationOnlineResult.Fail(UiText.Format("ActFailedHttp", ex.Message));
        }
    }

    public async Task<TrialRegisterOnlineResult> RegisterTrialAsync(string baseUrl, string machineId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return TrialRegisterOnlineResult.Fail(UiText.Get("ActInvalidRequest"));
        }

        var url = baseUrl.TrimEnd('/') + "/v1/trial/register";
        const string tag = "PCTimeGatekeeper";
        const string appVersion = "1.0.2";
        const string alg = "tc-v1-sha256-16";

        try
        {
            var request = new
            {
                machineId,
                machineIdAlg = alg,
                product = tag,
                appVersion
            };
            using var response = await _http.PostAsJsonAsync(url, request, JsonOptions, cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return ParseTrialRegisterResponse(response.StatusCode, body);
        }
        catch (TaskCanceledException)
        {
            return TrialRegisterOnlineResult.Fail(UiText.Get("TrialNeedInternet"));
        }
        catch (HttpRequestException)
        {
            return TrialRegisterOnlineResult.Fail(UiText.Get("TrialNeedInternet"));
        }
        catch (Exception ex)
        {
            return TrialRegisterOnlineResult.Fail(UiText.Format("ActFailedHttp", ex.Message));
        }
    }

    public async Task<ActivationOnlineResult> ValidateAsync(string baseUrl, string machineId, string licenseBlob, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(licenseBlob))
        {
            return ActivationOnlineResult.Fail(UiText.Get("ActInvalidRequest"));
        }

        var url = baseUrl.TrimEnd('/') + "/v1/validate";

        try
        {
            var request = new { machineId, licenseBlob };
            using var response = await _http.PostAsJsonAsync(url, request, JsonOptions, cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return ParseValidateResponse(response.StatusCode, body);
        }
        catch
        {
            return ActivationOnlineResult.Fail(UiText.Get("ActSigningUnavailable"));
        }
    }

    private static TrialRegisterOnlineResult ParseTrialRegisterResponse(System.Net.HttpStatusCode status, string body)
    {
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
        var root = doc.RootElement;
        if ((int)status >= 200 && (int)status < 300 &&
            root.TryGetProperty("ok", out var okEl) && okEl.GetBoolean() &&
            root.TryGetProperty("trialStartedUtc", out var ts))
        {
            var started = ts.GetString();
            var ends = root.TryGetProperty("trialEndsUtc", out var te) ? te.GetString() : null;
            var st = root.TryGetProperty("status", out var se) ? se.GetString() : "active";
            var daysLeft = root.TryGetProperty("daysRemaining", out var dr) ? dr.GetInt32() : 0;
            if (!string.IsNullOrWhiteSpace(started))
            {
                return TrialRegisterOnlineResult.Ok(started!, ends ?? "", st ?? "active", daysLeft);
            }
        }

        var code = root.TryGetProperty("code", out var codeEl) ? codeEl.GetString() : null;
        return TrialRegisterOnlineResult.Fail(MapError(code, status));
    }

    private static ActivationOnlineResult ParseActivateResponse(System.Net.HttpStatusCode status, string body)
    {
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
        var root = doc.RootElement;
        if ((int)status >= 200 && (int)status < 300 &&
            root.TryGetProperty("ok", out var okEl) && okEl.GetBoolean() &&
            root.TryGetProperty("licenseBlob", out var blobEl))
        {
            var blob = blobEl.GetString();
            if (!string.IsNullOrWhiteSpace(blob))
            {
                return ActivationOnlineResult.Ok(blob!, UiText.Get("ActOk"));
            }
        }

        var code = root.TryGetProperty("code", out var codeEl) ? codeEl.GetString() : null;
        return ActivationOnlineResult.Fail(MapError(code, status));
    }

    private static ActivationOnlineResult ParseValidateResponse(System.Net.HttpStatusCode status, string body)
    {
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
        var root = doc.RootElement;
        if ((int)status >= 200 && (int)status < 300 &&
            root.TryGetProperty("ok", out var okEl) && okEl.GetBoolean() &&
            root.TryGetProperty("licenseBlob", out var blobEl))
        {
            var blob = blobEl.GetString();
            if (!string.IsNullOrWhiteSpace(blob))
            {
                return ActivationOnlineResult.Ok(blob!, UiText.Get("ActValidated"));
            }
        }

        var code = root.TryGetProperty("code", out var codeEl) ? codeEl.GetString() : null;
        return ActivationOnlineResult.Fail(MapError(code, status));
    }

    private static string MapError(string? code, System.Net.HttpStatusCode status)
    {
        return code switch
        {
            "invalid_entitlement" => UiText.Get("ActInvalidEntitlement"),
            "entitlement_exhausted" => UiText.Get("ActExhausted"),
            "machine_mismatch" => UiText.Get("ActMachineMismatch"),
            "revoked" => UiText.Get("ActRevoked"),
            "expired" => UiText.Get("ActExpired"),
            "invalid_license" => UiText.Get("ActInvalidLicense"),
            "invalid_request" => UiText.Get("ActInvalidRequest"),
            "signing_unavailable" => UiText.Get("ActSigningUnavailable"),
            _ => status == System.Net.HttpStatusCode.Unauthorized
                ? UiText.Get("ActUnauthorized")
                : status == System.Net.HttpStatusCode.Forbidden
                    ? UiText.Get("ActForbidden")
                    : UiText.Format("ActFailedHttp", (int)status)
        };
    }
}

public sealed class TrialRegisterOnlineResult
{
    public bool Success { get; init; }

    public string Message { get; init; } = "";

    public string? TrialStartedUtc { get; init; }

    public string? TrialEndsUtc { get; init; }

    public string Status { get; init; } = "";

    public int DaysRemaining { get; init; }

    public static TrialRegisterOnlineResult Ok(string trialStartedUtc, string trialEndsUtc, string status, int daysRemaining) => new()
    {
        Success = true,
        TrialStartedUtc = trialStartedUtc,
        TrialEndsUtc = trialEndsUtc,
        Status = status,
        DaysRemaining = daysRemaining,
        Message = "ok"
    };

    public static TrialRegisterOnlineResult Fail(string message) => new() { Success = false, Message = message };
}

public sealed class ActivationOnlineResult
{
    public bool Success { get; init; }

    public string Message { get; init; } = "";

    public string? LicenseBlob { get; init; }

    public static ActivationOnlineResult Ok(string blob, string message) => new()
    {
        Success = true,
        LicenseBlob = blob,
        Message = message
    };

    public static ActivationOnlineResult Fail(string message) => new() { Success = false, Message = message };
}
