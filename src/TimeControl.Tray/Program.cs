/*
 * Applies the UI language, then runs the tray context unless another instance in this session
 * already holds the named mutex.
 */
using System.Threading;
using TimeControl.Shared.Localization;
using TimeControl.Shared.Remote;

namespace TimeControl.Tray;

internal static class Program
{
    private static Mutex? _mutex;

    [STAThread]
    private static void Main()
    {
        UiLocale.ApplySavedOrDefault();
        ApplicationConfiguration.Initialize();

        const string appName = "Local\\TimeControl.Tray";
        // created is false when the mutex already exists, so a second instance returns before
        // showing an icon.
        _mutex = new Mutex(true, appName, out bool created);
        if (!created)
        {
            return;
        }

        Application.Run(new TrayApplicationContext());
    }
}
