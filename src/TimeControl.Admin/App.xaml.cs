/*
 * Starts the Admin app: applies the saved or default UI language first, then shows the main
 * window, or reports a startup failure and exits with code 1.
 */
using System.Windows;
using TimeControl.Shared.Localization;

namespace TimeControl.Admin;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        UiLocale.ApplySavedOrDefault();
        base.OnStartup(e);

        try
        {
            new MainWindow().Show();
        }
        catch (Exception ex)
        {
            MessageBox.Show(UiText.Format("StartFailed", ex.Message), UiText.Get("Brand"), MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }
}
