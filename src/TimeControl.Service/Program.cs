/*
 * Hosts the enforcement worker and the remote sync worker as a Windows service named
 * ServiceControl.ServiceName.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TimeControl.Service;
using TimeControl.Shared;
using TimeControl.Shared.Localization;

internal class Program
{
    private static void Main(string[] args)
    {
        // Storage directories and the saved locale are set up before the host is built, so they
        // exist before either hosted worker starts.
        StoragePathsBootstrap();

        var builder = Host.CreateApplicationBuilder(args);

        builder.Services.AddWindowsService(options =>
        {
            options.ServiceName = ServiceControl.ServiceName;
        });

        static void StoragePathsBootstrap()
        {
            StoragePaths.EnsureDirectories();
            UiLocale.ApplySavedOrDefault();
        }

        builder.Services.AddHostedService<EnforcementWorker>();
        builder.Services.AddHostedService<RemoteSyncWorker>();

        var host = builder.Build();
        host.Run();
    }
}
