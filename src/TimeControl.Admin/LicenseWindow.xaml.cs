/*
 * Shows the license state and machine id, activates with an entitlement token, starts or continues
 * the trial online, saves an edited activation server and opens the purchase link. Both online
 * actions go through RunOnlineAsync. It saves an edited server first and disables the window
 * during the call. It then shows the server's message or the exception text. Afterwards it reads
 * the license state again, so the summary and the trial button match what is now stored.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using TimeControl.Shared.Licensing;
using UiLocale = TimeControl.Shared.Localization.UiLocale;
using UiText = TimeControl.Shared.Localization.UiText;

namespace TimeControl.Admin;

/// <summary>Trial and activation: the license state, machine id, activation server, entitlement token, trial and buy link.</summary>
public partial class LicenseWindow : Window
{
    private readonly LicenseService _licenseService = new();

    public LicenseWindow(LicenseState state)
    {
        InitializeComponent();
        FlowDirection = UiLocale.IsArabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        FontFamily = new FontFamily(UiLocale.UiFontFamily);
        Title = UiText.Get("LicenseTitle");
        MachineIdLabel.Text = UiText.Get("MachineId");
        CopyButton.Content = UiText.Get("Copy");
        ServerLabel.Text = UiText.Get("ActivationServer");
        ActivationHeading.Text = UiText.Get("Activation");
        EntitlementHintText.Text = UiText.Get("EntitlementHint");
        ActivateButton.Content = UiText.Get("Activate");
        BuyTitle.Text = UiText.Get("BuyActivationTitle");
        BuyBody.Text = UiText.Get("BuyActivationBody");
        BuyButton.Content = UiText.Get("BuyActivation");
        FooterText.Text = UiText.Get("LicenseFooter");
        TrialButton.Content = UiText.Get("ContinueTrial");
        CloseButton.Content = UiText.Get("Close");
        ServerBox.Text = ActivationSettingsStore.ResolveBaseUrl();
        ShowState(state);
    }

    private void ShowState(LicenseState state)
    {
        SummaryText.Text = state.Summary;
        MachineIdBox.Text = state.MachineId;
        // The trial button is hidden only for a paid license; None, Trial and Expired keep it
        // visible.
        TrialButton.Visibility = state.Kind == LicenseKind.Paid ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnCopyClick(object sender, RoutedEventArgs e) => Clipboard.SetText(MachineIdBox.Text);

    private async void OnActivateClick(object sender, RoutedEventArgs e)
    {
        var token = TokenBox.Text.Trim();
        if (token.Length == 0)
        {
            // An empty token shows the hint again instead of calling the server.
            ResultText.Text = UiText.Get("EntitlementHint");
            return;
        }

        await RunOnlineAsync(async () => (await _licenseService.ActivateAsync(token)).Message);
    }

    /// <summary>Starts this PC's trial online the first time, then picks it up again (or validates a paid license).</summary>
    private async void OnTrialClick(object sender, RoutedEventArgs e) =>
        await RunOnlineAsync(() => _licenseService.RefreshOnlineAsync());

    private async Task RunOnlineAsync(Func<Task<string>> call)
    {
        // Disabling the whole window blocks a second click while a call is still running.
        IsEnabled = false;
        try
        {
            // Saving first means the call below already uses the server typed in the box, since
            // LicenseService resolves the base URL from the settings store.
            SaveServer();
            ResultText.Text = await call();
        }
        catch (Exception ex)
        {
            ResultText.Text = ex.Message;
        }
        finally
        {
            IsEnabled = true;
            // Runs after both success and failure, so the summary always reflects the record as it
            // now stands.
            ShowState(_licenseService.GetState());
        }
    }

    /// <summary>Keeps an edited activation server in activation.json, where LicenseService reads it.</summary>
    private void SaveServer()
    {
        var url = ServerBox.Text.Trim().TrimEnd('/');
        var config = ActivationSettingsStore.Load();
        // An empty box, or a URL equal to the current resolved one ignoring case, leaves the file
        // untouched; trailing slashes typed in the box are dropped before the comparison.
        if (url.Length == 0 || string.Equals(url, ActivationSettingsStore.ResolveBaseUrl(config), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        config.BaseUrl = url;
        ActivationSettingsStore.Save(config);
    }

    private void OnBuyClick(object sender, RoutedEventArgs e)
    {
        var url = ActivationSettingsStore.ResolveBuyUrl();
        // A null link shows a message instead of starting a process.
        if (url is null)
        {
            ResultText.Text = UiText.Get("BuyUrlMissing");
            return;
        }

        try
        {
            // UseShellExecute lets the shell open the URL with its default handler.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ResultText.Text = ex.Message;
        }
    }
}
