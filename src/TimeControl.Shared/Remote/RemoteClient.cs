using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TimeControl.Shared.Remote;

public sealed class RemoteClient
{
    private readonly HttpClient _http;

    public RemoteClient(HttpClient? httpClient = null)
    {
        _http = httpClient ?? new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(20),
        };
    }

    /// <summary>Прочитать pinning-ключ verify-подписи управляющих команд с сервера.</summary>
    public async Task<string?> TryGetCommandVerifyPublicKeyAsync(string baseUrl, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
            return null;

        try
        {
            var url = baseUrl.TrimEnd('/') + "/health";
            using var response = await _http.GetAsync(url, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return null;
            var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
            if (doc.RootElement.TryGetProperty("commandVerifyPublicKey", out var keyEl))
            {
                var key = keyEl.GetString();
                return string.IsNullOrWhiteSpace(key) ? null : key.Trim();
            }
        }
        catch
        {
        }

        return null;
    }

    public Task<RemotePairStartResult> PairStartAsync(string baseUrl, string machineId, CancellationToken cancellationToken = default) =>
        PairStartAsync(baseUrl, machineId, null, cancellationToken);

    public async Task<RemotePairStartResult> PairStartAsync(string baseUrl, string machineId, string? publicKeySpki, CancellationToken cancellationToken = default)
    {
        var url = baseUrl.TrimEnd('/') + "/v1/remote/pair/start";
        try
        {
            using var response = await _http.PostAsJsonAsync(url, new { machineId, clientKind = "windows", publicKeySpki }, JsonOptions, cancellationToken).ConfigureAwait(false);
            var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
            var root = doc.RootElement;
            if (response.IsSuccessStatusCode && root.TryGetProperty("pairingCode", out var codeEl))
            {
                return new RemotePairStartResult
                {
                    Success = true,
                    PairingCode = codeEl.GetString() ?? "",
                    ExpiresUtc = root.TryGetProperty("expiresUtc", out var expiresEl) ? expiresEl.GetString() : null,
                };
            }

            return RemotePairStartResult.Fail(ReadMessage(root, response.StatusCode));
        }
        catch (Exception ex)
        {
            return RemotePairStartResult.Fail(ex.Message);
        }
    }

    public async Task<RemotePairClaimResult> PairClaimAsync(string baseUrl, string machineId, string pairingCode, CancellationToken cancellationToken = default)
    {
        var url = baseUrl.TrimEnd('/') + "/v1/remote/pair/claim";
        try
        {
            using var response = await _http.PostAsJsonAsync(url, new { machineId, pairingCode }, JsonOptions, cancellationToken).ConfigureAwait(false);
            var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
            var root = doc.RootElement;
            if (response.StatusCode == HttpStatusCode.Accepted)
            {
                return new RemotePairClaimResult
                {
                    Pending = true,
                    Message = ReadMessage(root, response.StatusCode),
                };
            }

            if (response.IsSuccessStatusCode && root.TryGetProperty("deviceToken", out var tokenEl))
            {
                return new RemotePairClaimResult
                {
                    Success = true,
                    DeviceToken = tokenEl.GetString() ?? "",
                    AccountEmail = root.TryGetProperty("accountEmail", out var emailEl) ? emailEl.GetString() : null,
                };
            }

            return RemotePairClaimResult.Fail(ReadMessage(root, response.StatusCode));
        }
        catch (Exception ex)
        {
            return RemotePairClaimResult.Fail(ex.Message);
        }
    }

    public async Task<RemoteSyncResult> SyncAsync(
        string baseUrl,
        string machineId,
        string deviceToken,
        IReadOnlyList<string>? ackCommandIds = null,
        IReadOnlyList<RemoteSyncUserReport>? users = null,
        CancellationToken cancellationToken = default,
        string? devicePrivateKeyPkcs8 = null,
        object? status = null,
        string? appVersion = null)
    {
        var url = baseUrl.TrimEnd('/') + "/v1/remote/sync";
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", deviceToken);
            var body = new
            {
                machineId,
                ackCommandIds = ackCommandIds ?? Array.Empty<string>(),
                users = users?.Select(u => new { userName = u.UserName, displayName = u.DisplayName }).ToList(),
                status,
                appVersion,
            };
            var bodyBytes = JsonSerializer.SerializeToUtf8Bytes(body, JsonOptions);
            request.Content = new ByteArrayContent(bodyBytes);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            if (!string.IsNullOrWhiteSpace(devicePrivateKeyPkcs8))
                RemoteDeviceKey.SignRequest(request, devicePrivateKeyPkcs8, bodyBytes, DateTimeOffset.UtcNow);

            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
            var root = doc.RootElement;

            if (!response.IsSuccessStatusCode)
            {
                return RemoteSyncResult.Fail(ReadMessage(root, response.StatusCode));
            }

            var commands = new List<RemoteCommandDto>();
            if (root.TryGetProperty("commands", out var commandsEl) && commandsEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var cmdEl in commandsEl.EnumerateArray())
                {
                    commands.Add(new RemoteCommandDto
                    {
                        CommandId = cmdEl.TryGetProperty("commandId", out var idEl) ? idEl.GetString() ?? "" : "",
                        Type = cmdEl.TryGetProperty("type", out var typeEl) ? typeEl.GetString() ?? "" : "",
                        Payload = cmdEl.TryGetProperty("payload", out var payEl) ? payEl.Clone() : default,
                        CreatedUtc = cmdEl.TryGetProperty("createdUtc", out var createdEl) ? createdEl.GetString() : null,
                        Envelope = cmdEl.TryGetProperty("envelope", out var envEl) && envEl.ValueKind == JsonValueKind.String ? envEl.GetString() : null,
                    });
                }
            }

            JsonElement? desired = null;
            if (root.TryGetProperty("desiredSettings", out var desiredEl)
                && desiredEl.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined)
            {
                desired = desiredEl.Clone();
            }

            return new RemoteSyncResult
            {
                Success = true,
                SubscriptionActive = root.TryGetProperty("subscriptionActive", out var activeEl) && activeEl.GetBoolean(),
                DesiredSettings = desired,
                SettingsEnvelope = root.TryGetProperty("settingsEnvelope", out var settingsEnvEl) && settingsEnvEl.ValueKind == JsonValueKind.String ? settingsEnvEl.GetString() : null,
                Commands = commands,
                ServerUtc = root.TryGetProperty("serverUtc", out var utcEl) ? utcEl.GetString() : null,
            };
        }
        catch (Exception ex)
        {
            return RemoteSyncResult.Fail(ex.Message);
        }
    }

    private static string ReadMessage(JsonElement root, HttpStatusCode status)
    {
        if (root.TryGetProperty("message", out var msgEl))
        {
            var msg = msgEl.GetString();
            if (!string.IsNullOrWhiteSpace(msg))
                return msg;
        }

        return $"HTTP {(int)status}";
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };
}

public sealed class RemotePairStartResult
{
    public bool Success { get; init; }
    public string PairingCode { get; init; } = "";
    public string? ExpiresUtc { get; init; }
    public string? Error { get; init; }

    public static RemotePairStartResult Fail(string error) => new() { Success = false, Error = error };
}

public sealed class RemotePairClaimResult
{
    public bool Success { get; init; }
    public bool Pending { get; init; }
    public string DeviceToken { get; init; } = "";
    public string? AccountEmail { get; init; }
    public string? Message { get; init; }
    public string? Error { get; init; }

    public static RemotePairClaimResult Fail(string error) => new() { Success = false, Error = error };
}

public sealed class RemoteCommandDto
{
    public string CommandId { get; init; } = "";
    public string Type { get; init; } = "";
    public JsonElement Payload { get; init; }
    public string? CreatedUtc { get; init; }
    public string? Envelope { get; init; }
}

public sealed class RemoteSyncUserReport
{
    public string UserName { get; init; } = "";
    public string? DisplayName { get; init; }
}

public sealed class RemoteSyncResult
{
    public bool Success { get; init; }
    public bool SubscriptionActive { get; init; }
    public JsonElement? DesiredSettings { get; init; }
    /// <summary>Подписанный конверт desiredSettings — когда есть ключ проверки на сервере.</summary>
    public string? SettingsEnvelope { get; init; }
    public List<RemoteCommandDto> Commands { get; init; } = new List<RemoteCommandDto>();
    public string? ServerUtc { get; init; }
    public string? Error { get; init; }

    public static RemoteSyncResult Fail(string error) => new() { Success = false, Error = error };
}
