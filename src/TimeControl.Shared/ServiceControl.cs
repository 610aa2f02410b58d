/*
 * Reads and changes the state of one Windows service through ServiceController. GetStatusText
 * turns the current status into localized UI text. If the service cannot be queried, or the
 * platform has no service support, it returns the "not installed" text instead. Start and Stop
 * both go through Change, which blocks until the service reaches the wanted state.
 */
using System.ServiceProcess;
using TimeControl.Shared.Localization;

namespace TimeControl.Shared;

/// <summary>The Windows service "PCTimeGatekeeperService", as Admin shows and drives it.</summary>
public static class ServiceControl
{
    public const string ServiceName = "PCTimeGatekeeperService";

    public static string GetStatusText()
    {
        try
        {
            using var service = new ServiceController(ServiceName);
            return service.Status switch
            {
                ServiceControllerStatus.Running => UiText.Get("SvcRunning"),
                ServiceControllerStatus.Stopped => UiText.Get("SvcStopped"),
                ServiceControllerStatus.StartPending => UiText.Get("SvcStartPending"),
                ServiceControllerStatus.StopPending => UiText.Get("SvcStopPending"),
                var other => UiText.Format("SvcStatusOther", other),
            };
        }
        catch (Exception ex) when (ex is InvalidOperationException or PlatformNotSupportedException)
        {
            return UiText.Get("SvcNotInstalled");
        }
    }

    public static void Start() => Change(ServiceControllerStatus.Running, s => s.Start());

    public static void Stop() => Change(ServiceControllerStatus.Stopped, s => s.Stop());

    private static void Change(ServiceControllerStatus wanted, Action<ServiceController> action)
    {
        using var service = new ServiceController(ServiceName);
        // Returning early means Start on a running service, or Stop on a stopped one, never calls
        // ServiceController.Start or Stop, which throw InvalidOperationException in that case.
        if (service.Status == wanted)
            return;

        action(service);
        // If the status is not reached within 20 seconds, WaitForStatus throws
        // System.ServiceProcess.TimeoutException, and the exception reaches the caller.
        service.WaitForStatus(wanted, TimeSpan.FromSeconds(20));
    }
}
