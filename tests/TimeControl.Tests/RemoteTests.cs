using System.Reflection;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging.Abstractions;
using TimeControl.Service;
using TimeControl.Shared;
using TimeControl.Shared.Licensing;
using TimeControl.Shared.Remote;

namespace TimeControl.Tests;

/// <summary>Online control end to end: the service's sync worker against the vendor server's stand-in, hosted here.</summary>
public sealed class RemoteTests : TestData, IAsyncLifetime
{
    private readonly VendorState _server = new();
    private readonly RemoteSyncWorker _worker = new(NullLogger<RemoteSyncWorker>.Instance);
    private WebApplication? _app;
    private string _url = "";

    public async Task InitializeAsync()
    {
        // Port 0 lets the system pick a free port, and after StartAsync, Urls holds the address
        // actually bound.
        _app = VendorServer.Build(new[] { "--urls", "http://127.0.0.1:0" }, _server);
        await _app.StartAsync();
        _url = _app.Urls.First();
        ActivationSettingsStore.Save(new ActivationConfig { BaseUrl = _url });
        WriteUsers("alice enabled Alice", "bob disabled Bob");
        Sessions("2 alice Active");
        // Alice gets 60 minutes a day; bob's entry sets no daily limit here.
        Limit(new UserLimitSettings { UserName = "alice", Enabled = true, DailyLimitMinutes = 60 }, new UserLimitSettings { UserName = "bob", Enabled = true });
        var usage = new UsageStore();
        var today = usage.Load();
        // Alice has used 12 of her 60 minutes, so sync later reports 48 remaining.
        usage.AddMinutes(today, "alice", 12);
        usage.Save(today);
    }

    public async Task DisposeAsync() => await _app!.DisposeAsync();

    /// <summary>
    /// If TickAsync is renamed or its parameters change, GetMethod returns null and this throws
    /// NullReferenceException.
    /// </summary>
    private Task Tick() => (Task)typeof(RemoteSyncWorker).GetMethod("TickAsync", BindingFlags.NonPublic | BindingFlags.Instance)!
        .Invoke(_worker, new object[] { CancellationToken.None })!;

    /// <summary>As Admin pairs (a device key and a pending code), then the parent confirms and the service claims.</summary>
    private async Task<VendorState.Device> Link()
    {
        var (privateKey, publicKey) = RemoteDeviceKey.Create();
        var start = await new RemoteClient().PairStartAsync(_url, MachineIdentity.GetMachineId(), publicKey);
        var state = RemoteDeviceStateStore.Load();
        state.PendingPairingCode = start.PairingCode;
        state.DevicePrivateKeyPkcs8 = privateKey;
        RemoteDeviceStateStore.Save(state);

        // The parent has not confirmed yet, so the claim gets 202 and the device must stay
        // unlinked.
        await Tick();
        Assert.False(RemoteDeviceStateStore.Load().Linked);
        // This sets the account email on the server's pairing, as /parent/pair/confirm would.
        _server.Pairings[start.PairingCode].AccountEmail = "mum@example.com";
        await Tick();
        Assert.True(RemoteDeviceStateStore.Load().Linked);
        // Devices are keyed by machine id, and the link on the second tick added this one.
        return _server.Devices[MachineIdentity.GetMachineId()];
    }

    private static JsonObject Payload(string json) => JsonNode.Parse(json)!.AsObject();

    [Fact]
    public async Task Pairing_is_claimed_and_sync_reports_users_and_usage_but_applies_nothing_unpaid()
    {
        var device = await Link();
        Assert.Equal("mum@example.com", RemoteDeviceStateStore.Load().AccountEmail);
        Assert.Equal(new[] { "alice", "bob" }, device.LastUsers!.AsArray().Select(u => (string)u!["userName"]!));
        var alice = device.LastStatus!["users"]!.AsArray().First(u => (string)u!["userName"]! == "alice")!;
        // 60 limit minus 12 used gives 48 remaining, and alice counts as signed in through session
        // 2.
        Assert.Equal((12.0, true, 48.0), ((double)alice["usedMinutes"]!, (bool)alice["signedIn"]!, (double)alice["remainingMinutes"]!));

        _server.Queue(device, "lock", Payload("{\"userName\":\"alice\"}"));
        await Tick();
        // With the subscription inactive the lock is neither applied nor acknowledged, so it stays
        // queued and alice remains enabled.
        Assert.False(RemoteDeviceStateStore.Load().LastSubscriptionActive);
        Assert.Single(device.Commands);
        Assert.Null(RemoteOverrideStore.Load().Users.FirstOrDefault()?.LockUntilUtc);
        Assert.Contains("alice enabled", ReadUsers());
    }

    [Fact]
    public async Task Commands_are_applied_then_acknowledged_and_replays_or_bad_signatures_ignored()
    {
        var device = await Link();
        _server.SubscriptionActive = true;
        var until = DateTimeOffset.UtcNow.AddHours(2).ToString("o");
        var lockAlice = _server.Queue(device, "lock", Payload("{\"userName\":\"alice\"}"));
        _server.Queue(device, "unlock", Payload("{\"userName\":\"bob\"}"));
        _server.Queue(device, "pause", Payload($"{{\"untilUtc\":\"{until}\"}}"));
        _server.Queue(device, "addMinutes", Payload("{\"userName\":\"alice\",\"minutes\":15}"));
        // The four commands carry sequence numbers 1 to 4, so LastCommandSeq must reach 4.
        await Tick();

        var overrides = RemoteOverrideStore.Load();
        var alice = RemoteOverrideStore.GetOrAdd(overrides, "alice");
        Assert.NotNull(alice.LockUntilUtc);
        Assert.Equal((15.0, CalendarDates.TodayKey()), (alice.BonusMinutes, alice.BonusDate));
        Assert.NotNull(RemoteOverrideStore.GetOrAdd(overrides, "bob").UnlockUntilUtc);
        Assert.True(RemoteOverrideStore.IsPauseActive(overrides, DateTimeOffset.UtcNow.AddHours(1)));
        // The lock disabled alice and the unlock enabled bob in the users file.
        Assert.Equal("alice disabled Alice\nbob enabled Bob\n", ReadUsers());
        // Locking alice also disconnected her session 2.
        Assert.Equal("2 alice Disconnected\n", File.ReadAllText(SessionsFile));
        Assert.Empty(device.Commands);
        Assert.Equal(4, RemoteDeviceStateStore.Load().LastCommandSeq);

        // Clearing the overrides first means any effect of the replay or the forgery would show as
        // a new user entry.
        RemoteOverrideStore.Save(new RemoteOverrideState());
        // The same lockAlice again, with its id and sequence already applied, is a replay.
        device.Commands.Add(lockAlice);
        using var other = new Signing();
        // An envelope signed by a different key, under a new command id.
        device.Commands.Add(lockAlice with { CommandId = "forged", Envelope = other.Envelope(new { kind = "command" }) });
        await Tick();
        Assert.Empty(RemoteOverrideStore.Load().Users);
        // Neither command took effect, yet both were acknowledged and left the queue.
        Assert.Empty(device.Commands);

        // The key pinned first stays: one the server offers later does not make its commands trusted.
        var state = RemoteDeviceStateStore.Load();
        // This pins the other key, so the server's real signatures should no longer verify.
        state.CommandVerifyPublicKey = other.PublicKey;
        RemoteDeviceStateStore.Save(state);
        _server.Queue(device, "lock", Payload("{\"userName\":\"alice\"}"));
        await Tick();
        Assert.Empty(RemoteOverrideStore.Load().Users);
        // The key the server reports does not replace the pinned one.
        Assert.Equal(other.PublicKey, RemoteDeviceStateStore.Load().CommandVerifyPublicKey);
    }

    [Fact]
    public async Task Desired_settings_are_saved_once_per_version()
    {
        var device = await Link();
        _server.SubscriptionActive = true;
        _server.SetDesiredSettings(device, Payload("{\"users\":[{\"userName\":\"alice\",\"enabled\":true,\"dailyLimitMinutes\":45}]}"));
        await Tick();
        // Version 1 of the desired settings reaches the local settings file.
        Assert.Equal(45, new SettingsStore().Load().Users.Single().DailyLimitMinutes);

        Limit(new UserLimitSettings { UserName = "alice", Enabled = true, DailyLimitMinutes = 30 });
        // The local edit to 30 survives this tick, because the server's settings version has not
        // changed.
        await Tick();
        Assert.Equal(30, new SettingsStore().Load().Users.Single().DailyLimitMinutes);

        _server.SetDesiredSettings(device, Payload("{\"users\":[{\"userName\":\"alice\",\"enabled\":true,\"dailyLimitMinutes\":50}]}"));
        await Tick();
        // A new version, 2, is applied again and overwrites the local 30 with 50.
        Assert.Equal(50, new SettingsStore().Load().Users.Single().DailyLimitMinutes);
    }

    [Fact]
    public async Task Request_signed_with_another_key_is_refused()
    {
        var device = await Link();
        var synced = device.LastSyncUtc;
        var state = RemoteDeviceStateStore.Load();
        // A new key that does not match the public key registered while pairing, so the server's
        // signature check fails with 401.
        state.DevicePrivateKeyPkcs8 = RemoteDeviceKey.Create().privateKeyPkcs8;
        RemoteDeviceStateStore.Save(state);

        await Tick();
        Assert.Equal("Device signature rejected.", RemoteDeviceStateStore.Load().LastError);
        // The server rejects the request before recording a sync, so LastSyncUtc keeps its old
        // value.
        Assert.Equal(synced, device.LastSyncUtc);
    }

    [Fact]
    public async Task License_server_refuses_trial_and_activation()
    {
        var service = new LicenseService();
        Assert.Equal("Activation server cannot sign licenses.", await service.RefreshOnlineAsync());
        Assert.False((await service.ActivateAsync("ENT-123")).Success);
        Assert.Equal(LicenseKind.None, service.GetState().Kind);
    }
}
