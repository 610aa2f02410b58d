/*
 * Shows a searchable, multi-select list of the installed apps that have no rule yet, and hands the
 * chosen ones back through SelectedApps when the dialog returns true. The constructor records the
 * executable names that already have rules. On load, the catalog is read on a worker thread,
 * filtered against those names and shown. Each search binds the list again, and the _chosen set,
 * kept up to date by the selection handler, survives those re-bindings, so picks hidden by a
 * filter are not lost.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TimeControl.Shared;
using UiLocale = TimeControl.Shared.Localization.UiLocale;
using UiText = TimeControl.Shared.Localization.UiText;

namespace TimeControl.Admin;

/// <summary>Lists the apps installed on this PC (InstalledAppCatalog) with search and multi-select.</summary>
public partial class InstalledAppPickerWindow : Window
{
    private readonly HashSet<string> _existing;
    private readonly HashSet<InstalledAppInfo> _chosen = new();
    private List<InstalledAppInfo>? _apps;
    private bool _listing;

    public InstalledAppPickerWindow(IEnumerable<string> existingExeNames)
    {
        InitializeComponent();
        FlowDirection = UiLocale.IsArabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        FontFamily = new FontFamily(UiLocale.UiFontFamily);
        Title = UiText.Get("PickInstalledAppsTitle");
        HintText.Text = UiText.Get("PickInstalledAppsHint");
        CountText.Text = UiText.Get("PickInstalledAppsLoading");
        ApplyButton.Content = UiText.Get("ApplySelectedApps");
        CancelButton.Content = UiText.Get("Cancel");

        // Names are compared without folder or extension and ignoring case, so "C:\x\Game.EXE" and
        // "game.exe" both count as "game"; null results from GetFileNameWithoutExtension are
        // dropped.
        _existing = new HashSet<string>(
            existingExeNames.Select(Path.GetFileNameWithoutExtension).OfType<string>(),
            StringComparer.OrdinalIgnoreCase);
        Loaded += OnLoaded;
    }

    public List<InstalledAppInfo> SelectedApps { get; } = new();

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // The catalog is read off the UI thread; the await resumes on the UI thread, so the
            // list can be set right after it.
            var apps = await Task.Run(() => InstalledAppCatalog.ListApps());
            _apps = apps
                .Where(a => !_existing.Contains(Path.GetFileNameWithoutExtension(a.ExecutableName)))
                .ToList();
            ShowMatches();
        }
        catch (Exception ex)
        {
            // After a failed read _apps stays null, so searching does nothing and the error text
            // stays in place of the count.
            CountText.Text = ex.Message;
        }
    }

    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        if (_apps is not null)
        {
            ShowMatches();
        }
    }

    private void ShowMatches()
    {
        var query = SearchBox.Text.Trim();
        var matches = _apps!
            .Where(a => a.DisplayName.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
                        a.ExecutableName.Contains(query, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Re-listing clears the list's selection; the chosen apps are kept and selected again.
        _listing = true;
        AppsList.ItemsSource = matches;
        foreach (var app in matches.Where(_chosen.Contains))
        {
            AppsList.SelectedItems.Add(app);
        }

        _listing = false;
        CountText.Text = UiText.Format("PickInstalledAppsCount", matches.Count);
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection events raised while ShowMatches binds the list again are ignored; otherwise
        // the re-binding would remove apps hidden by the filter from _chosen.
        if (_listing)
        {
            return;
        }

        foreach (InstalledAppInfo app in e.RemovedItems)
        {
            _chosen.Remove(app);
        }

        foreach (InstalledAppInfo app in e.AddedItems)
        {
            _chosen.Add(app);
        }
    }

    private void OnApplyClick(object sender, RoutedEventArgs e)
    {
        if (_chosen.Count == 0)
        {
            CountText.Text = UiText.Get("PickInstalledAppsNone");
            return;
        }

        // The apps are taken from _apps rather than from _chosen, so the result follows the
        // catalog's order.
        SelectedApps.AddRange(_apps!.Where(_chosen.Contains));
        DialogResult = true;
    }
}
