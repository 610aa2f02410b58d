using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace TimeControl.Shared;

/// <summary>
/// Windows ACL of the data folder: SYSTEM and Administrators full control, users read (the Tray reads settings
/// as the child). remote-device.json holds the device's private key: SYSTEM and Administrators only.
/// Elsewhere the folder keeps the file system's own permissions.
/// </summary>
public static class ProgramDataAcl
{
    private const InheritanceFlags Inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;

    public static void EnsureSecure()
    {
        // No-op off Windows, where the folder keeps its existing permissions.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return;

        StoragePaths.EnsureDirectories();
        var folder = new DirectorySecurity();
        // Protects the ACL and discards inherited entries, so only the three rules below apply.
        folder.SetAccessRuleProtection(true, false);
        folder.AddAccessRule(Rule(WellKnownSidType.LocalSystemSid, FileSystemRights.FullControl, Inherit));
        folder.AddAccessRule(Rule(WellKnownSidType.BuiltinAdministratorsSid, FileSystemRights.FullControl, Inherit));
        // Users read and execute, inherited by every subfolder and file.
        folder.AddAccessRule(Rule(WellKnownSidType.BuiltinUsersSid, FileSystemRights.ReadAndExecute, Inherit));
        new DirectoryInfo(StoragePaths.RootDirectory).SetAccessControl(folder);

        // The device file gets its own protected ACL without Users. It is applied only if the file
        // exists, so call this again after creating it.
        var deviceFile = new FileInfo(Path.Combine(StoragePaths.RootDirectory, "remote-device.json"));
        if (!deviceFile.Exists)
            return;

        var file = new FileSecurity();
        file.SetAccessRuleProtection(true, false);
        file.AddAccessRule(Rule(WellKnownSidType.LocalSystemSid, FileSystemRights.FullControl, InheritanceFlags.None));
        file.AddAccessRule(Rule(WellKnownSidType.BuiltinAdministratorsSid, FileSystemRights.FullControl, InheritanceFlags.None));
        deviceFile.SetAccessControl(file);
    }

    private static FileSystemAccessRule Rule(WellKnownSidType sid, FileSystemRights rights, InheritanceFlags inheritance) =>
        new(new SecurityIdentifier(sid, null), rights, inheritance, PropagationFlags.None, AccessControlType.Allow);
}
