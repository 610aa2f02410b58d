using System.IO;
using System.Text.Json;
using TimeControl.Shared.Licensing;

namespace TimeControl.Shared.Remote;

/// <summary>
/// Persisted to remote-device.json by RemoteDeviceStateStore. Null members are left out of the file
/// and read back as null.
/// </summary>
public sealed class RemoteDeviceState
{
    public string MachineId { get; set; } = "";
    public string? DeviceToken { get; set; }
    public string? AccountEmail { get; set; }
    public bool Linked { get; set; }
    public string? PendingPairingCode { get; set; }
    public string? PairingExpiresUtc { get; set; }
    public string? LastSyncUtc { get; set; }
    public bool? LastSubscriptionActive { get; set; }
    public string? LastError { get; set; }
    /// <summary>PKCS#8 ключ устройства (P-256) — подпись каждого запроса к серверу.</summary>
    public string? DevicePrivateKeyPkcs8 { get; set; }
    /// <summary>Последний применённый command.seq.</summary>
    public long LastCommandSeq { get; set; }
    /// <summary>Последняя применённая редакция настроек.</summary>
    public long LastSettingsVersion { get; set; }
    /// <summary>Ключ парной проверки подписей команд, pinning при первом sync.</summary>
    public string? CommandVerifyPublicKey { get; set; }
}

public static class RemoteDeviceStateStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true,
    };

    public static string FilePath => Path.Combine(StoragePaths.RootDirectory, "remote-device.json");

    /// <summary>
    /// Never throws on a missing, unreadable or malformed file. Each of these gives a state holding
    /// only the machine id, with no token or key, so Linked reads false.
    /// </summary>
    public static RemoteDeviceState Load()
    {
        StoragePaths.EnsureDirectories();
        if (!File.Exists(FilePath))
            return new RemoteDeviceState { MachineId = MachineIdentity.GetMachineId() };

        try
        {
            var json = File.ReadAllText(FilePath);
            // A file holding a bare JSON null deserializes to null, hence the fallback.
            var state = JsonSerializer.Deserialize<RemoteDeviceState>(json, JsonOptions) ?? new RemoteDeviceState();
            if (string.IsNullOrWhiteSpace(state.MachineId))
                state.MachineId = MachineIdentity.GetMachineId();
            return state;
        }
        catch
        {
            return new RemoteDeviceState { MachineId = MachineIdentity.GetMachineId() };
        }
    }

    public static void Save(RemoteDeviceState state)
    {
        StoragePaths.EnsureDirectories();
        // Keeps MachineId filled even when a caller saves a state that never had one.
        if (string.IsNullOrWhiteSpace(state.MachineId))
            state.MachineId = MachineIdentity.GetMachineId();

        File.WriteAllText(FilePath, JsonSerializer.Serialize(state, JsonOptions));
        ProgramDataAcl.EnsureSecure();
    }
}
