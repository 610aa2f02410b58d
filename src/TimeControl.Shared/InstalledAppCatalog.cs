/*
 * Builds a deduplicated, name-sorted list of Windows programs a user could launch, gathered from
 * Start Menu shortcuts, the machine-wide uninstall registry keys and, optionally, processes that
 * currently own a main window. Each source lazily yields InstalledAppInfo candidates. ListApps
 * passes them through TryAdd in a fixed order, and TryAdd applies the two exclusion sets and keys
 * entries by executable base name. Shortcut targets are resolved through the WScript.Shell COM
 * object, and registry entries through DisplayIcon or an InstallLocation folder holding one
 * executable. Per-item failures such as unresolvable shortcuts, unreadable processes or unreadable
 * install folders are swallowed, and that item is simply left out.
 */
using System.Diagnostics;
using System.Linq;
using Microsoft.Win32;

namespace TimeControl.Shared;

public static class InstalledAppCatalog
{
    /// <summary>
    /// Matched against the whole executable base name without extension, ignoring case, so "setup"
    /// drops setup.exe but not mysetup.exe. The TimeControl executables are listed so they never
    /// appear in the catalog. ResolveRegistryExe also uses this set to filter candidate files.
    /// </summary>
    private static readonly HashSet<string> ExcludedExeNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "uninstall", "unins000", "setup", "installer", "update", "updater",
        "crashreporter", "helper", "vcredist", "dotnet", "msiexec", "cmd",
        "powershell", "pwsh", "conhost", "dllhost", "rundll32", "regedit",
        "mmc", "taskmgr", "perfmon", "control", "explorer", "dwm", "sihost",
        "fontdrvhost", "RuntimeBroker", "SearchHost", "TextInputHost",
        "ApplicationFrameHost", "SystemSettings", "TimeControl.Admin",
        "TimeControl.Service", "TimeControl.Notify", "TimeControl.Tray",
        "TimeControl.UninstallHelper",
    };

    /// <summary>
    /// Unlike ExcludedExeNames, these are substrings. TryAdd tests them against the display name
    /// and ResolveRegistryExe against file names, so a display name like "Reinstallation Tool" is
    /// dropped because it contains "install".
    /// </summary>
    private static readonly HashSet<string> ExcludedNameHints = new(StringComparer.OrdinalIgnoreCase)
    {
        "uninstall", "remove", "help", "readme", "documentation", "license",
        "update", "updater", "setup", "install",
    };

    public static IReadOnlyList<InstalledAppInfo> ListApps(bool includeRunning = true)
    {
        // Keyed by executable base name ignoring case. The same program found by several sources,
        // or two copies of app.exe in different folders, collapses to one entry.
        var byExe = new Dictionary<string, InstalledAppInfo>(StringComparer.OrdinalIgnoreCase);

        // Source order sets priority because TryAdd keeps the first accepted entry for a name.
        // Start Menu display names therefore win over registry names, and both win over window
        // titles from running processes.
        foreach (var app in EnumerateStartMenuApps())
            TryAdd(byExe, app);

        foreach (var app in EnumerateRegistryApps())
            TryAdd(byExe, app);

        if (includeRunning)
        {
            foreach (var app in EnumerateRunningApps())
                TryAdd(byExe, app);
        }

        // Sorted for display by the current culture, ignoring case.
        return byExe.Values
            .OrderBy(a => a.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Accepts a candidate only when both names are present, its base name is not excluded and its
    /// display name contains no hint. For a name already present, the stored entry is replaced only
    /// if it lacks an ExecutablePath and the new one has it.
    /// </summary>
    private static void TryAdd(Dictionary<string, InstalledAppInfo> byExe, InstalledAppInfo app)
    {
        if (string.IsNullOrWhiteSpace(app.ExecutableName) || string.IsNullOrWhiteSpace(app.DisplayName))
            return;

        // Strips the extension, so "App.EXE" and "app.exe" both reduce to a base name that the
        // case-insensitive dictionary treats as one key.
        var exeName = Path.GetFileNameWithoutExtension(app.ExecutableName);
        if (string.IsNullOrWhiteSpace(exeName) || ExcludedExeNames.Contains(exeName))
            return;

        if (ExcludedNameHints.Any(hint => app.DisplayName.Contains(hint, StringComparison.OrdinalIgnoreCase)))
            return;

        if (!byExe.TryGetValue(exeName, out var existing))
        {
            byExe[exeName] = app;
            return;
        }

        if (string.IsNullOrWhiteSpace(existing.ExecutablePath) && !string.IsNullOrWhiteSpace(app.ExecutablePath))
            byExe[exeName] = app;
    }

    /// <summary>
    /// Yields apps from .lnk files under the all-users and current-user Start Menu Programs
    /// folders, recursing into subfolders.
    /// </summary>
    private static IEnumerable<InstalledAppInfo> EnumerateStartMenuApps()
    {
        var roots = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs"),
        };

        foreach (var root in roots.Where(Directory.Exists))
        {
            IEnumerable<string> lnkFiles;
            try
            {
                // IgnoreInaccessible skips folders that deny access. AttributesToSkip = 0
                // overrides the default that skips hidden and system files, so hidden shortcuts
                // are considered too.
                lnkFiles = Directory.EnumerateFiles(root, "*.lnk",
                    new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 });
            }
            catch
            {
                // A root that cannot be enumerated is skipped and the other root is still scanned.
                continue;
            }

            foreach (var linkPath in lnkFiles)
            {
                // C# forbids yield return inside a try block that has a catch clause, so the
                // shortcut is resolved into a local and yielded after the try.
                InstalledAppInfo? app = null;
                try
                {
                    app = TryResolveShortcut(linkPath);
                }
                catch
                {
                    // Shortcut may not resolve; others are still usable.
                }

                if (app != null)
                    yield return app;
            }
        }
    }

    /// <summary>
    /// Returns null unless the shortcut points at an existing .exe file, so shortcuts to documents,
    /// URLs or folders are skipped.
    /// </summary>
    private static InstalledAppInfo? TryResolveShortcut(string linkPath)
    {
        var targetPath = ResolveShortcutTarget(linkPath);
        if (string.IsNullOrWhiteSpace(targetPath) ||
            !targetPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
            !File.Exists(targetPath))
        {
            return null;
        }

        // The display name comes from the shortcut's own file name, e.g. "Games\Chess.lnk" gives
        // "Chess". The file's version description and then the executable's base name are
        // fallbacks when it is blank.
        var displayName = Path.GetFileNameWithoutExtension(linkPath);
        if (string.IsNullOrWhiteSpace(displayName))
            displayName = FileVersionInfo.GetVersionInfo(targetPath).FileDescription;

        if (string.IsNullOrWhiteSpace(displayName))
            displayName = Path.GetFileNameWithoutExtension(targetPath);

        return new InstalledAppInfo
        {
            DisplayName = displayName.Trim(),
            ExecutableName = Path.GetFileName(targetPath),
            ExecutablePath = targetPath,
            Source = "start-menu",
        };
    }

    /// <summary>
    /// Uses late binding through the WScript.Shell ProgID, so no interop assembly is referenced.
    /// Returns null when the ProgID is not registered, the shell object cannot be created or the
    /// target is blank.
    /// </summary>
    private static string? ResolveShortcutTarget(string linkPath)
    {
        var shellType = Type.GetTypeFromProgID("WScript.Shell");
        if (shellType == null)
            return null;

        object? shell = null;
        object? shortcut = null;
        try
        {
            shell = Activator.CreateInstance(shellType);
            if (shell == null)
                return null;

            // Calling CreateShortcut with an existing .lnk path loads that shortcut, and its
            // TargetPath property then gives the target.
            shortcut = shellType.InvokeMember(
                "CreateShortcut",
                System.Reflection.BindingFlags.InvokeMethod,
                null,
                shell,
                new object[] { linkPath });

            if (shortcut == null)
                return null;

            var targetPath = shortcut.GetType().InvokeMember(
                "TargetPath",
                System.Reflection.BindingFlags.GetProperty,
                null,
                shortcut,
                null) as string;

            return string.IsNullOrWhiteSpace(targetPath) ? null : targetPath.Trim();
        }
        finally
        {
            // Releases both COM objects at once instead of waiting for garbage collection, since a
            // new shell object is created for every shortcut scanned.
            if (shortcut != null && System.Runtime.InteropServices.Marshal.IsComObject(shortcut))
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shortcut);
            if (shell != null && System.Runtime.InteropServices.Marshal.IsComObject(shell))
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
        }
    }

    /// <summary>
    /// Yields apps from the per-program subkeys under HKLM's Uninstall key, in both the native and
    /// WOW6432Node (32-bit) locations. Entries without a DisplayName or without a resolvable
    /// executable are skipped.
    /// </summary>
    private static IEnumerable<InstalledAppInfo> EnumerateRegistryApps()
    {
        var subkeys = new[]
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
        };

        foreach (var subkey in subkeys)
        {
            // These keys are disposed when their loop advances or when the caller stops
            // enumerating.
            using var key = Registry.LocalMachine.OpenSubKey(subkey);
            if (key == null)
                continue;

            foreach (var name in key.GetSubKeyNames())
            {
                using var appKey = key.OpenSubKey(name);
                if (appKey == null)
                    continue;

                var displayName = appKey.GetValue("DisplayName") as string;
                var displayIcon = appKey.GetValue("DisplayIcon") as string;
                var installLocation = appKey.GetValue("InstallLocation") as string;

                if (string.IsNullOrWhiteSpace(displayName))
                    continue;

                var exePath = ResolveRegistryExe(displayIcon, installLocation);
                if (string.IsNullOrWhiteSpace(exePath))
                    continue;

                yield return new InstalledAppInfo
                {
                    DisplayName = displayName.Trim(),
                    ExecutableName = Path.GetFileName(exePath),
                    ExecutablePath = exePath,
                    Source = "registry",
                };
            }
        }
    }

    /// <summary>
    /// Tries DisplayIcon first, then falls back to scanning InstallLocation. Returns null when
    /// neither yields a single existing executable.
    /// </summary>
    private static string? ResolveRegistryExe(string? displayIcon, string? installLocation)
    {
        if (!string.IsNullOrWhiteSpace(displayIcon))
        {
            // DisplayIcon often has the form "path",index. Example: "\"C:\Apps\tool.exe\",0" loses
            // its leading quote here, is cut at the comma to C:\Apps\tool.exe" and loses the
            // trailing quote on the next trim. A comma at position 0 is not treated as a
            // separator.
            var candidate = displayIcon.Trim().Trim('"');
            var comma = candidate.IndexOf(',');
            if (comma > 0)
                candidate = candidate[..comma];
            candidate = candidate.Trim().Trim('"');

            if (candidate.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(candidate))
                return candidate;
        }

        if (!string.IsNullOrWhiteSpace(installLocation) && Directory.Exists(installLocation))
        {
            try
            {
                // Only top-level .exe files count, filtered by both exclusion sets applied to file
                // names. Take(5) bounds the scan, since more than one match is rejected anyway.
                var exes = Directory
                    .EnumerateFiles(installLocation, "*.exe", SearchOption.TopDirectoryOnly)
                    .Where(p =>
                    {
                        var name = Path.GetFileNameWithoutExtension(p);
                        return !ExcludedExeNames.Contains(name) &&
                               !ExcludedNameHints.Any(h => name.Contains(h, StringComparison.OrdinalIgnoreCase));
                    })
                    .Take(5)
                    .ToList();

                // Exactly one candidate is required. A folder holding app.exe and unins000.exe
                // yields app.exe, while a folder with two remaining executables is ambiguous and
                // yields nothing.
                if (exes.Count == 1)
                    return exes[0];
            }
            catch
            {
                // Ignore
            }
        }

        return null;
    }

    /// <summary>
    /// Yields apps for running processes that own a main window, using the window title as the
    /// display name. Processes whose details cannot be read are skipped.
    /// </summary>
    private static IEnumerable<InstalledAppInfo> EnumerateRunningApps()
    {
        Process[] processes;
        try
        {
            processes = Process.GetProcesses();
        }
        catch
        {
            yield break;
        }

        foreach (var process in processes)
        {
            string? path = null;
            string? title = null;
            try
            {
                // The continue inside the try still runs the finally block, so windowless
                // processes are disposed too.
                if (process.MainWindowHandle == IntPtr.Zero)
                    continue;

                // MainModule can throw for processes the caller cannot inspect. The catch then
                // leaves path null, and the process is skipped below.
                path = process.MainModule?.FileName;
                title = string.IsNullOrWhiteSpace(process.MainWindowTitle)
                    ? null
                    : process.MainWindowTitle.Trim();
            }
            catch
            {
                // Keep whatever was read before the failure.
            }
            finally
            {
                process.Dispose();
            }

            if (string.IsNullOrWhiteSpace(path) || !path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                continue;

            var exeName = Path.GetFileName(path);
            // Fallback order is window title, then the file's version description, then the
            // executable base name. A window titled "Setup notes" is later dropped by TryAdd
            // because the title contains the "setup" hint.
            if (string.IsNullOrWhiteSpace(title))
            {
                try
                {
                    title = FileVersionInfo.GetVersionInfo(path).FileDescription;
                }
                catch
                {
                    title = Path.GetFileNameWithoutExtension(exeName);
                }
            }

            if (string.IsNullOrWhiteSpace(title))
                title = Path.GetFileNameWithoutExtension(exeName);

            yield return new InstalledAppInfo
            {
                DisplayName = title,
                ExecutableName = exeName,
                ExecutablePath = path,
                Source = "running",
            };
        }
    }
}
