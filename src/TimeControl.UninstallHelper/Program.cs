/*
 * Depending on flags, creates the storage directories and secures their ACLs, re-enables managed
 * accounts, or both, then prints which accounts were recovered, skipped as protected, or failed.
 * Flags match case-insensitively. The exit code is 1 only when a recovery failed, otherwise 0.
 */
using System;
using System.Linq;
using TimeControl.Shared;

namespace TimeControl.UninstallHelper;

internal static class Program
{
    private static int Main(string[] args)
    {
        var secureAcl = args.Any(a => string.Equals(a, "--secure-acl", StringComparison.OrdinalIgnoreCase));
        // With no arguments only recovery runs; arguments matching no flag run neither step and
        // still return 0.
        var recover = args.Length == 0 || args.Any(a => string.Equals(a, "--recover", StringComparison.OrdinalIgnoreCase) || string.Equals(a, "--all", StringComparison.OrdinalIgnoreCase));

        // --all is an explicit alias that always runs both steps, whatever else is in the argument list.
        if (args.Any(a => string.Equals(a, "--all", StringComparison.OrdinalIgnoreCase)))
        {
            secureAcl = true;
            recover = true;
        }

        if (secureAcl)
        {
            StoragePaths.EnsureDirectories();
            ProgramDataAcl.EnsureSecure();
            Console.WriteLine("Secured ACLs on " + StoragePaths.RootDirectory);
        }

        if (recover)
        {
            var result = AccountRecovery.ReEnableManagedAccounts();
            Console.WriteLine("Re-enabled: " + (result.Recovered.Count == 0 ? "(none)" : string.Join(", ", result.Recovered)));
            if (result.SkippedProtected.Count > 0)
            {
                Console.WriteLine("Skipped protected: " + string.Join(", ", result.SkippedProtected));
            }

            if (result.Failed.Count > 0)
            {
                Console.WriteLine("Failed: " + string.Join("; ", result.Failed));
                // Any failure yields exit code 1, even if other accounts were re-enabled.
                return 1;
            }
        }

        return 0;
    }
}
