/*
 * Derives a hex machine id. It reads the OS machine id (the registry MachineGuid on Windows,
 * /etc/machine-id elsewhere), falls back to the machine name when that is missing or blank, and
 * hashes the result with a fixed prefix.
 */
using System.Security.Cryptography;
using System.Text;

namespace TimeControl.Shared.Licensing;

/// <summary>The machine id sent with machineIdAlg "tc-v1-sha256-16": the first 16 bytes of a SHA-256 of the OS machine id.</summary>
public static class MachineIdentity
{
    public static string GetMachineId()
    {
        var raw = ReadOsMachineId();
        if (string.IsNullOrWhiteSpace(raw))
            raw = Environment.MachineName;

        // The value is trimmed and lower-cased before hashing, so differences in case or stray
        // whitespace in the source give the same id.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("tc-v1|" + raw.Trim().ToLowerInvariant()));
        // Only the first 16 bytes of the hash are kept, giving 32 hex characters.
        return Convert.ToHexString(hash, 0, 16);
    }

    private static string? ReadOsMachineId()
    {
        try
        {
            if (OperatingSystem.IsWindows())
                return Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;

            return File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id") : null;
        }
        catch
        {
            return null;
        }
    }
}
