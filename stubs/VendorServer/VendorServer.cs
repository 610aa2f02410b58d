// STAND-IN for the vendor's server: the endpoints the device and licensing clients call, plus the parent's side
// of the website only as far as a run needs it (/parent/...). Everything lives in memory (VendorState).
using System.Text.Json.Nodes;

public static class VendorServer
{
    public static WebApplication Build(string[] args, VendorState state)
    {
        var app = WebApplication.CreateBuilder(args).Build();

        app.MapGet("/health", () => new { ok = true, commandVerifyPublicKey = state.CommandVerifyPublicKey });

        app.MapPost("/v1/remote/pair/start", (PairStart body) =>
            string.IsNullOrWhiteSpace(body.MachineId) || string.IsNullOrWhiteSpace(body.PublicKeySpki)
                ? Results.BadRequest(new { message = "machineId and publicKeySpki are required." })
                : Results.Ok(state.StartPairing(body.MachineId, body.PublicKeySpki)));

        app.MapPost("/v1/remote/pair/claim", (PairClaim body) =>
        {
            var pairing = state.Pairings.GetValueOrDefault(body.PairingCode?.Trim().ToUpperInvariant() ?? "");
            if (pairing is null || pairing.ExpiresUtc < DateTimeOffset.UtcNow ||
                !string.Equals(pairing.MachineId, body.MachineId, StringComparison.OrdinalIgnoreCase))
                return Results.NotFound(new { message = "Unknown or expired pairing code." });
            if (pairing.AccountEmail is null)
                return Results.Json(new { message = "Waiting for the parent to confirm the code." }, statusCode: 202);

            var device = state.Link(pairing);
            return Results.Ok(new { deviceToken = device.Token, accountEmail = device.AccountEmail });
        });

        app.MapPost("/v1/remote/sync", async (HttpRequest request) =>
        {
            var token = request.Headers.Authorization.ToString().Replace("Bearer ", "", StringComparison.Ordinal);
            var device = state.Devices.Values.FirstOrDefault(d => d.Token == token);
            using var buffer = new MemoryStream();
            await request.Body.CopyToAsync(buffer);
            var body = buffer.ToArray();
            if (device is null || !state.CheckSignature(device, request, body))
                return Results.Json(new { message = "Device signature rejected." }, statusCode: 401);

            var sync = JsonNode.Parse(body)!;
            var acked = sync["ackCommandIds"]?.AsArray().Select(a => a!.GetValue<string>()).ToHashSet() ?? new();
            device.Commands.RemoveAll(c => acked.Contains(c.CommandId));
            device.LastUsers = sync["users"]?.DeepClone();
            device.LastStatus = sync["status"]?.DeepClone();
            device.LastSyncUtc = DateTimeOffset.UtcNow;
            return Results.Ok(new
            {
                subscriptionActive = state.SubscriptionActive,
                commands = device.Commands,
                desiredSettings = device.DesiredSettings,
                settingsEnvelope = device.SettingsEnvelope,
                serverUtc = DateTimeOffset.UtcNow.ToString("o"),
            });
        });

        // Licensing: this stand-in cannot sign licenses, so it refuses every trial, activation and validation.
        foreach (var path in new[] { "/v1/trial/register", "/v1/activate", "/v1/validate" })
            app.MapPost(path, () => Results.Json(new { ok = false, code = "signing_unavailable" }, statusCode: 503));

        app.MapPost("/parent/pair/confirm", (PairConfirm body) =>
            state.Pairings.TryGetValue(body.PairingCode?.Trim().ToUpperInvariant() ?? "", out var pairing)
                ? Results.Ok(pairing.AccountEmail = body.AccountEmail ?? "parent@example.com")
                : Results.NotFound(new { message = "Unknown pairing code." }));

        app.MapPost("/parent/commands", (QueueCommand body) =>
            state.Devices.TryGetValue(body.MachineId ?? "", out var device)
                ? Results.Ok(state.Queue(device, body.Type ?? "", body.Payload))
                : Results.NotFound(new { message = "Unknown device." }));

        app.MapPost("/parent/settings", (DesiredSettings body) =>
            state.Devices.TryGetValue(body.MachineId ?? "", out var device)
                ? Results.Ok(state.SetDesiredSettings(device, body.Settings))
                : Results.NotFound(new { message = "Unknown device." }));

        app.MapGet("/parent/devices", () => state.Devices.Values.Select(d => new
        {
            d.MachineId, d.AccountEmail, d.LastSyncUtc, users = d.LastUsers, status = d.LastStatus, pendingCommands = d.Commands.Count,
        }));

        return app;
    }

    public sealed record PairStart(string? MachineId, string? ClientKind, string? PublicKeySpki);
    public sealed record PairClaim(string? MachineId, string? PairingCode);
    public sealed record PairConfirm(string? PairingCode, string? AccountEmail);
    public sealed record QueueCommand(string? MachineId, string? Type, JsonObject? Payload);
    public sealed record DesiredSettings(string? MachineId, JsonObject? Settings);
}
