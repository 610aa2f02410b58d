/*
 * An administration window for per-account screen-time limits. On load it reads the settings and
 * usage stores, matches them against the local interactive accounts and builds one card view model
 * per account in Users. Opening a card fills the detail view. Day limits and check boxes live only
 * in text boxes and toggles until PullDetailToSelected copies them into the selected card, so that
 * pull runs before any reload, switch, tick or save. Saving writes every card back as a fresh
 * settings object. A five-second timer refreshes usage, bonus minutes, licence, service and clock
 * status, and the remote pairing panel, whose code is requested and then claimed through two
 * buttons.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using TimeControl.Shared;
using CalendarDates = TimeControl.Shared.CalendarDates;
using LocalUserInfo = TimeControl.Shared.LocalUserInfo;
using MessageBox = System.Windows.MessageBox;
using UiLocale = TimeControl.Shared.Localization.UiLocale;
using UiText = TimeControl.Shared.Localization.UiText;
using ServiceControl = TimeControl.Shared.ServiceControl;
using ServiceStatus = TimeControl.Shared.ServiceStatus;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using SelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;
using TimeControl.Shared.Remote;
using TimeControl.Shared.Licensing;

namespace TimeControl.Admin;

public partial class MainWindow : Window
{
    private readonly SettingsStore _settingsStore = new();
    private readonly UsageStore _usageStore = new();
    private readonly UsageHistoryStore _usageHistory = new();
    private readonly LicenseService _licenseService = new();
    private readonly ClockGuard _clockGuard = new();
    /// <summary>
    /// Created in the constructor but started only in OnLoaded, so the first tick comes five
    /// seconds after the initial load.
    /// </summary>
    private readonly DispatcherTimer _refreshTimer;
    /// <summary>
    /// The card shown in the detail view. ShowCards sets it to null; PullDetailToSelected writes
    /// edits into it.
    /// </summary>
    private UserCardViewModel? _selected;
    /// <summary>
    /// Stays false while InitLanguageBox sets SelectedIndex, so the SelectionChanged raised by that
    /// initial selection is ignored instead of saving the locale and restarting.
    /// </summary>
    private bool _languageBoxReady;

    /// <summary>
    /// Bound list of cards. ReloadAll clears and refills it, and OnSaveClick builds the whole
    /// settings file from it.
    /// </summary>
    public ObservableCollection<UserCardViewModel> Users { get; } = new();

    public MainWindow()
    {
        InitializeComponent();
        // The window is its own data context so the XAML can bind to Users.
        DataContext = this;
        // Direction, font and language box are set before Loaded; the data load waits for
        // OnLoaded.
        ApplyLayoutDirection();
        InitLanguageBox();

        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _refreshTimer.Tick += (_, _) =>
        {
            RefreshUsageOnly();
            RefreshRemoteUi();
        };

        Loaded += OnLoaded;
    }

    private void ApplyLayoutDirection()
    {
        FlowDirection = UiLocale.IsArabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        FontFamily = new FontFamily(UiLocale.UiFontFamily);
    }

    private void InitLanguageBox()
    {
        LanguageBox.Items.Clear();
        LanguageBox.Items.Add(new ComboBoxItem
        {
            Content = UiText.Get("LangArabic"),
            Tag = "ar"
        });
        LanguageBox.Items.Add(new ComboBoxItem
        {
            Content = UiText.Get("LangEnglish"),
            Tag = "en"
        });

        // Index 0 is the Arabic item and 1 the English item, matching the order of the Add calls
        // above.
        LanguageBox.SelectedIndex = UiLocale.IsArabic ? 0 : 1;
        _languageBoxReady = true;
    }

    private void OnLanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_languageBoxReady || LanguageBox.SelectedItem is not ComboBoxItem item)
        {
            return;
        }

        if (item.Tag is not string code)
        {
            return;
        }

        // Picking the language already in use does nothing, avoiding a needless restart.
        if (string.Equals(code, UiLocale.CurrentCode, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Direction and font are only applied in the constructor, so the new language takes effect
        // by starting a new instance and shutting this one down.
        UiLocale.SetAndSave(code);

        var exe = Environment.ProcessPath;
        // If the process path is unavailable no new instance is started; the app still shuts down
        // and the saved language applies on the next launch.
        if (!string.IsNullOrWhiteSpace(exe))
        {
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
        }

        Application.Current.Shutdown();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Cards are built before the remote panel is drawn, and the timer starts last so ticks
        // never run against an empty list.
        ReloadAll();
        RefreshRemoteUi();
        _refreshTimer.Start();
    }

    private void RefreshRemoteUi()
    {
        // State is read from disk on every call, so what the pairing handlers save shows up here
        // on the next call or tick.
        var state = RemoteDeviceStateStore.Load();
        // Before any machine id has been stored, the id computed locally is shown instead.
        RemoteMachineIdText.Text = string.IsNullOrWhiteSpace(state.MachineId)
            ? MachineIdentity.GetMachineId()
            : state.MachineId;

        // Linked takes precedence: a pairing code still stored alongside a linked state is not
        // shown.
        if (state.Linked)
        {
            var emailSuffix = string.IsNullOrWhiteSpace(state.AccountEmail) ? "" : $" ({state.AccountEmail})";
            RemoteLinkStatusText.Text = $"{UiText.Get("OnlineLinked")}{emailSuffix}";
            ClearPairingVisual();
        }
        else if (!string.IsNullOrWhiteSpace(state.PendingPairingCode))
        {
            RemoteLinkStatusText.Text = UiText.Get("OnlineWaitingParent");
            ShowPairingVisual(state.PendingPairingCode);
        }
        else
        {
            RemoteLinkStatusText.Text = UiText.Get("OnlineNotLinked");
            ClearPairingVisual();
        }

        // The stored sync time is shown as the raw string, without reformatting.
        RemoteLastSyncText.Text = string.IsNullOrWhiteSpace(state.LastSyncUtc)
            ? UiText.Get("OnlineNeverSynced")
            : state.LastSyncUtc;
    }

    private void ShowPairingVisual(string pairingCode)
    {
        RemotePairingCodeText.Text = pairingCode;
        // Called on each tick while a code is pending, so the QR image is rebuilt every five
        // seconds.
        RemotePairingQrImage.Source = PairingQr.ToBitmapSource(pairingCode, 8);
        RemotePairingPanel.Visibility = Visibility.Visible;
    }

    private void ClearPairingVisual()
    {
        // Text and image are cleared too, so no stale code stays in the hidden controls.
        RemotePairingPanel.Visibility = Visibility.Collapsed;
        RemotePairingCodeText.Text = "";
        RemotePairingQrImage.Source = null;
    }

    private async void OnGetPairingCodeClick(object sender, RoutedEventArgs e)
    {
        // The catch covers every failure, since an exception escaping an async void handler is
        // raised on the dispatcher.
        try
        {
            StatusText.Text = UiText.Get("OnlineWaitingParent");
            var machineId = MachineIdentity.GetMachineId();
            var baseUrl = ActivationSettingsStore.ResolveBaseUrl();
            var client = new RemoteClient();
            // A new key pair is made for each request; the public half goes to the server and the
            // private half is stored only after the server accepts.
            var (devicePrivateKey, devicePublicKey) = RemoteDeviceKey.Create();
            var result = await client.PairStartAsync(baseUrl, machineId, devicePublicKey);

            // On failure the stored state is left untouched, so any earlier link or pending code
            // stays as it was.
            if (!result.Success)
            {
                StatusText.Text = UiText.Format("OnlinePairFailed", result.Error ?? "");
                return;
            }

            // State is reloaded and every link field reset: not linked, no token, no pinned
            // command key and both counters at zero, so nothing from a previous link carries into
            // the new one.
            var state = RemoteDeviceStateStore.Load();
            state.MachineId = machineId;
            state.PendingPairingCode = result.PairingCode;
            state.PairingExpiresUtc = result.ExpiresUtc;
            state.Linked = false;
            state.DeviceToken = null;
            state.DevicePrivateKeyPkcs8 = devicePrivateKey;
            state.CommandVerifyPublicKey = null; // the new link pins its server's key afresh
            state.LastCommandSeq = 0;
            state.LastSettingsVersion = 0;
            state.LastError = null;
            RemoteDeviceStateStore.Save(state);

            // Redraws the panel so the new code and its QR appear at once.
            RefreshRemoteUi();
            StatusText.Text = UiText.Get("OnlinePairReady");
        }
        catch (Exception ex)
        {
            StatusText.Text = UiText.Format("OnlinePairFailed", ex.Message);
        }
    }

    /// <summary>
    /// Only tries a claim when not linked and a code is pending; the panel is redrawn in every
    /// case.
    /// </summary>
    private async void OnRefreshRemoteClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var state = RemoteDeviceStateStore.Load();
            if (!state.Linked && !string.IsNullOrWhiteSpace(state.PendingPairingCode))
            {
                var baseUrl = ActivationSettingsStore.ResolveBaseUrl();
                var client = new RemoteClient();
                // Uses the machine id saved when the code was issued, not a freshly computed one.
                var claim = await client.PairClaimAsync(baseUrl, state.MachineId, state.PendingPairingCode);
                // An unsuccessful claim saves nothing and shows no message; the code stays pending
                // for the next attempt.
                if (claim.Success)
                {
                    state.DeviceToken = claim.DeviceToken;
                    state.AccountEmail = claim.AccountEmail;
                    state.Linked = true;
                    state.PendingPairingCode = null;
                    state.PairingExpiresUtc = null;
                    state.LastError = null;
                    RemoteDeviceStateStore.Save(state);
                }
            }

            RefreshRemoteUi();
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    private void ReloadAll()
    {
        try
        {
            // Copies detail edits into the current card before the list is rebuilt from the
            // stores.
            PullDetailToSelected();
            var settings = _settingsStore.Load();
            var usage = _usageStore.Load();
            // Keyed case-insensitively; two accounts whose names differ only in case would make
            // ToDictionary throw, and the catch below would report a load failure.
            var localUsers = LocalUserDirectory.ListInteractiveUsers(true)
                .ToDictionary(u => u.UserName, StringComparer.OrdinalIgnoreCase);

            // Settings for accounts that no longer exist locally are dropped, and the file is
            // rewritten only when at least one entry was removed.
            var removedSettings = settings.Users.RemoveAll(u => !localUsers.ContainsKey(u.UserName));
            if (removedSettings > 0)
            {
                _settingsStore.Save(settings);
            }

            // Same pruning for the usage file, saved only when it changed.
            var removedUsage = usage.Users.RemoveAll(u => !localUsers.ContainsKey(u.UserName));
            if (removedUsage > 0)
            {
                _usageStore.Save(usage);
            }

            // Only the name is kept, because the card objects are replaced below.
            var selectedName = _selected?.UserName;
            var remoteOverride = RemoteOverrideStore.Load();
            var today = CalendarDates.TodayKey();

            Users.Clear();
            // Cards are ordered by user name, ignoring case.
            foreach (var local in localUsers.Values.OrderBy(u => u.UserName, StringComparer.OrdinalIgnoreCase))
            {
                var entry = _settingsStore.FindUser(settings, local.UserName);
                // An account with no settings entry shows as not protected, with 120 minutes for
                // every weekday and default allowed hours.
                var limits = entry?.GetEffectiveWeekdayLimits() ?? WeekdayMinuteLimits.FromUniform(120);
                var hours = entry?.GetEffectiveAllowedHours() ?? new AllowedHoursSettings();
                var remote = remoteOverride.Users.FirstOrDefault(u =>
                    string.Equals(u.UserName, local.UserName, StringComparison.OrdinalIgnoreCase));

                var card = new UserCardViewModel
                {
                    UserName = local.UserName,
                    DisplayName = local.DisplayName,
                    Enabled = entry?.Enabled ?? false,
                    MinutesUsed = _usageStore.GetMinutesUsed(usage, local.UserName),
                    BonusMinutesToday = RemoteOverrideStore.EffectiveBonusMinutes(remote, today),
                    WindowsAccountEnabled = local.IsEnabled
                };

                card.ApplyWeekdayLimits(limits);
                card.ApplyAllowedHours(hours);
                card.ApplyAppRules(entry?.GetEffectiveAppRules());
                // Sign-in status is computed after the card's fields are filled.
                card.RefreshSignInStatus();
                Users.Add(card);
            }

            // If the cards view was showing (no name), it stays showing; if the selected account
            // vanished, the view falls back to the cards.
            if (selectedName is not null)
            {
                _selected = Users.FirstOrDefault(u =>
                    string.Equals(u.UserName, selectedName, StringComparison.OrdinalIgnoreCase));
                if (_selected is not null)
                {
                    // _selected already points at the rebuilt card and the detail view is still
                    // visible, so ShowDetail's default pull copies the text boxes' day limits and
                    // check boxes into it. Those edits carry over a reload, while the window and
                    // app-rule lists come from disk.
                    ShowDetail(_selected);
                }
                else
                {
                    ShowCards();
                }
            }

            UpdateServiceStatus();
            // The status line shows the card count and today's day name in the current culture.
            StatusText.Text = UiText.Format(
                "LoadedUsers",
                Users.Count,
                DateTime.Today.ToString("dddd", System.Globalization.CultureInfo.CurrentCulture));
        }
        catch (Exception ex)
        {
            StatusText.Text = UiText.Format("LoadFailed", ex.Message);
        }
    }

    private void RefreshWeekBars(UserCardViewModel user)
    {
        // Seven recent days for this account, given the card's current minutes as well.
        var week = _usageHistory.GetRecentDays(user.UserName, user.MinutesUsed, 7);
        // The floor of 1 avoids dividing by zero when every day is zero.
        var max = Math.Max(1, week.Max(d => d.Minutes));
        var today = CalendarDates.TodayKey();

        user.WeekBars.Clear();
        foreach (var (dateKey, label, minutes) in week)
        {
            var isToday = string.Equals(dateKey, today, StringComparison.Ordinal);
            user.WeekBars.Add(new DayUsageBarViewModel
            {
                Label = label,
                Minutes = minutes,
                BarHeight = Math.Max(minutes <= 0 ? 2 : 6, (minutes / max) * 80),
                BarOpacity = isToday ? 1.0 : 0.45,
                ToolTip = UiText.Format("WeekBarTip", dateKey, minutes.ToString("0.#"))
            });
        }
    }

    /// <summary>
    /// Updates the existing cards in place rather than rebuilding Users, so the selection and the
    /// list bindings are kept.
    /// </summary>
    private void RefreshUsageOnly()
    {
        try
        {
            // Holds pending detail edits in the selected card on every tick.
            PullDetailToSelected();
            var usage = _usageStore.Load();
            var remote = RemoteOverrideStore.Load();
            var today = CalendarDates.TodayKey();
            foreach (var row in Users)
            {
                row.MinutesUsed = _usageStore.GetMinutesUsed(usage, row.UserName);
                var ro = remote.Users.FirstOrDefault(u =>
                    string.Equals(u.UserName, row.UserName, StringComparison.OrdinalIgnoreCase));
                // Today's bonus from the remote overrides; no matching entry is passed on as null.
                row.BonusMinutesToday = RemoteOverrideStore.EffectiveBonusMinutes(ro, today);
                row.RefreshSignInStatus();
            }

            if (_selected is not null)
            {
                UpdateDetailStats(_selected);
                RefreshWeekBars(_selected);
            }

            UpdateServiceStatus();
        }
        catch
        {
            // Keep UI responsive if status can't be read momentarily.
        }
    }

    /// <summary>
    /// Shared by the load, the timer, the service buttons and the licence and tamper actions.
    /// </summary>
    private void UpdateServiceStatus()
    {
        var license = _licenseService.GetState();
        LicenseStatusText.Text = license.Summary;
        ServiceStatusText.Text = ServiceControl.GetStatusText();
        // Only cards marked Enabled count as protected, and only their minutes go into the family
        // total.
        ProtectedUsersText.Text = Users.Count(u => u.Enabled).ToString();
        var familyUsed = Users.Where(u => u.Enabled).Sum(u => u.MinutesUsed);
        FamilyUsedText.Text = UiText.Format("FamilyUsed", familyUsed.ToString("0.#"));

        var clock = _clockGuard.Peek();
        // The banner is shown or hidden on every call, so clearing the tamper flag hides it at the
        // next refresh.
        if (clock.TamperDetected)
        {
            TamperBanner.Visibility = Visibility.Visible;
            TamperText.Text = UiText.Format("TamperBanner", clock.TamperReason ?? "");
        }
        else
        {
            TamperBanner.Visibility = Visibility.Collapsed;
        }

        try
        {
            // With no status file yet, a hint to start the service is shown; returning early is
            // fine since this is the last step.
            if (!File.Exists(StoragePaths.StatusFile))
            {
                TickStatusText.Text = UiText.Get("StartServiceHint");
                return;
            }

            var status = JsonFileStore.Read(StoragePaths.StatusFile, () => new ServiceStatus());
            // A blank message falls back to the generic reporting text.
            TickStatusText.Text = string.IsNullOrWhiteSpace(status.Message)
                ? UiText.Get("ServiceReporting")
                : status.Message;
        }
        catch (Exception ex)
        {
            TickStatusText.Text = UiText.Format("StatusReadFail", ex.Message);
        }
    }

    private void OnUserCardClick(object sender, MouseButtonEventArgs e)
    {
        // Each card's DataContext is its view model; the pull inside ShowDetail saves the previous
        // user's edits first.
        if (sender is FrameworkElement element && element.DataContext is UserCardViewModel user)
        {
            ShowDetail(user, syncFromUiFirst: true);
        }
    }

    private void ShowCards()
    {
        // Must run before _selected is cleared, or the edits would have nowhere to go.
        PullDetailToSelected();
        _selected = null;
        CardsView.Visibility = Visibility.Visible;
        DetailView.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Fill handlers pass false because they have just changed the card: a pull would copy the old
    /// text-box values back over the filled days.
    /// </summary>
    private void ShowDetail(UserCardViewModel user, bool syncFromUiFirst = true)
    {
        if (syncFromUiFirst)
        {
            PullDetailToSelected();
        }

        _selected = user;
        CardsView.Visibility = Visibility.Collapsed;
        DetailView.Visibility = Visibility.Visible;
        // Bindings inside the detail view, such as the week bars, resolve against this card.
        DetailView.DataContext = user;

        DetailTitle.Text = user.DisplayName;
        DetailSubtitle.Text = UiText.Format("Account", user.UserName);
        DetailEnabled.IsChecked = user.Enabled;
        DetailSignIn.Text = UiText.Format("WindowsSignIn", user.SignInStatusText);
        UpdateDetailStats(user);
        RefreshWeekBars(user);

        // The day boxes are filled one way and read back only by PullDetailToSelected.
        DaySun.Text = user.Sunday.ToString();
        DayMon.Text = user.Monday.ToString();
        DayTue.Text = user.Tuesday.ToString();
        DayWed.Text = user.Wednesday.ToString();
        DayThu.Text = user.Thursday.ToString();
        DayFri.Text = user.Friday.ToString();
        DaySat.Text = user.Saturday.ToString();

        AllowedHoursEnabled.IsChecked = user.AllowedHoursEnabled;

        // These lists bind straight to the card's observable collections, so adding or removing
        // windows and rules changes the card at once, with no pull needed.
        WindowsList.ItemsSource = user.AllowedWindows;
        AppRulesList.ItemsSource = user.AppRules;
    }

    private void UpdateDetailStats(UserCardViewModel user)
    {
        // The bonus format is used only when there are bonus minutes today.
        if (user.BonusMinutesToday > 0)
        {
            DetailTodayStats.Text = UiText.Format(
                "TodayStatsBonus",
                user.TodayLimitMinutes,
                user.BonusMinutesToday.ToString("0.#"),
                user.MinutesUsed.ToString("0.#"),
                user.RemainingMinutes.ToString("0.#"),
                user.AllowedHoursSummary);
        }
        else
        {
            DetailTodayStats.Text = UiText.Format(
                "TodayStats",
                user.TodayLimitMinutes,
                user.MinutesUsed.ToString("0.#"),
                user.RemainingMinutes.ToString("0.#"),
                user.AllowedHoursSummary);
        }
        // Refreshed here as well so each timer tick updates the sign-in line.
        DetailSignIn.Text = UiText.Format("WindowsSignIn", user.SignInStatusText);
    }

    private void PullDetailToSelected()
    {
        // Runs only while the detail view is showing a user; otherwise the text boxes may hold
        // another card's values.
        if (_selected is null || DetailView.Visibility != Visibility.Visible)
        {
            return;
        }

        _selected.Enabled = DetailEnabled.IsChecked == true;
        // Invalid or negative text keeps the previous value: "abc" or "-5" leaves the day
        // unchanged, while " 90 " becomes 90.
        _selected.Sunday = ParseNonNegative(DaySun.Text, _selected.Sunday);
        _selected.Monday = ParseNonNegative(DayMon.Text, _selected.Monday);
        _selected.Tuesday = ParseNonNegative(DayTue.Text, _selected.Tuesday);
        _selected.Wednesday = ParseNonNegative(DayWed.Text, _selected.Wednesday);
        _selected.Thursday = ParseNonNegative(DayThu.Text, _selected.Thursday);
        _selected.Friday = ParseNonNegative(DayFri.Text, _selected.Friday);
        _selected.Saturday = ParseNonNegative(DaySat.Text, _selected.Saturday);
        _selected.AllowedHoursEnabled = AllowedHoursEnabled.IsChecked == true;
    }

    private void OnAddWindowClick(object sender, RoutedEventArgs e)
    {
        if (_selected is null)
        {
            return;
        }

        // Adds a window with default values to the selected user.
        _selected.AllowedWindows.Add(new TimeWindowViewModel());
    }

    private void OnRemoveWindowClick(object sender, RoutedEventArgs e)
    {
        if (_selected is null)
        {
            return;
        }

        if (sender is FrameworkElement element && element.Tag is TimeWindowViewModel window)
        {
            _selected.AllowedWindows.Remove(window);
            // The list is never left empty: removing the last window puts back a default one.
            if (_selected.AllowedWindows.Count == 0)
            {
                _selected.AllowedWindows.Add(new TimeWindowViewModel());
            }
        }
    }

    private void OnAddAppRuleClick(object sender, RoutedEventArgs e)
    {
        if (_selected is null)
        {
            return;
        }

        // The picker receives the executable names of the rules already present.
        var picker = new InstalledAppPickerWindow(_selected.AppRules.Select(r => r.ExecutableName))
        {
            Owner = this
        };

        if (picker.ShowDialog() != true || picker.SelectedApps.Count == 0)
        {
            return;
        }

        // Duplicates are found by file name without extension, ignoring case, so "Game.exe" and
        // "game" match.
        var existing = new HashSet<string>(
            _selected.AppRules.Select(r => Path.GetFileNameWithoutExtension(r.ExecutableName)),
            StringComparer.OrdinalIgnoreCase);

        foreach (var app in picker.SelectedApps)
        {
            var normalized = Path.GetFileNameWithoutExtension(app.ExecutableName);
            // Blank names are skipped, and since Add returns false for a name already in the set,
            // duplicates within the same selection are skipped too.
            if (string.IsNullOrWhiteSpace(normalized) || !existing.Add(normalized))
            {
                continue;
            }

            // Picked apps start as always blocked; the mode can then be changed on the rule.
            _selected.AppRules.Add(new AppRuleViewModel
            {
                ExecutableName = app.ExecutableName,
                DisplayName = app.DisplayName,
                Mode = AppRuleMode.AlwaysBlocked
            });
        }
    }

    private void OnBrowseAppClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element || element.Tag is not AppRuleViewModel rule)
        {
            return;
        }

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = UiText.Get("PickAppTitle"),
            Filter = UiText.Get("PickAppFilter"),
            CheckFileExists = true
        };

        if (dialog.ShowDialog(this) != true || string.IsNullOrWhiteSpace(dialog.FileName))
        {
            return;
        }

        // Only the file name is stored, not the folder; the display name is filled only when it is
        // still blank.
        rule.ExecutableName = Path.GetFileName(dialog.FileName);
        if (string.IsNullOrWhiteSpace(rule.DisplayName))
        {
            rule.DisplayName = Path.GetFileNameWithoutExtension(dialog.FileName);
        }
    }

    private void OnRemoveAppRuleClick(object sender, RoutedEventArgs e)
    {
        if (_selected is null)
        {
            return;
        }

        if (sender is FrameworkElement element && element.Tag is AppRuleViewModel rule)
        {
            _selected.AppRules.Remove(rule);
        }
    }

    private void OnAddAppWindowClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element || element.Tag is not AppRuleViewModel rule)
        {
            return;
        }

        // The button's Tag carries the rule, so a window is added to that rule directly.
        rule.Windows.Add(new TimeWindowViewModel());
    }

    private void OnRemoveAppWindowClick(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries only the window, so its owning rule has to be found below.
        if (_selected is null || sender is not FrameworkElement element ||
            element.Tag is not TimeWindowViewModel window)
        {
            return;
        }

        // Removal is by reference; the first rule holding the window gets a default window put
        // back if emptied, and the search stops.
        foreach (var rule in _selected.AppRules)
        {
            if (rule.Windows.Remove(window))
            {
                rule.EnsureDefaultWindow();
                break;
            }
        }
    }

    private void OnBackClick(object sender, RoutedEventArgs e) => ShowCards();

    private void OnLicenseClick(object sender, RoutedEventArgs e)
    {
        // Status is refreshed once the dialog closes, so licence changes show at once.
        var window = new LicenseWindow(_licenseService.GetState()) { Owner = this };
        window.ShowDialog();
        UpdateServiceStatus();
    }

    private void OnRefreshClick(object sender, RoutedEventArgs e) => ReloadAll();

    /// <summary>
    /// Writes settings only; the usage file is not touched.
    /// </summary>
    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        try
        {
            PullDetailToSelected();

            // Only Users is set on the new settings object. DailyLimitMinutes takes today's value
            // from the weekday limits: on a Monday with Monday set to 90 it is 90.
            var settings = new AppSettings
            {
                Users = Users.Select(u => new UserLimitSettings
                {
                    UserName = u.UserName,
                    Enabled = u.Enabled,
                    WeekdayLimits = u.ToWeekdayLimits(),
                    DailyLimitMinutes = u.ToWeekdayLimits().GetFor(DateTime.Today.DayOfWeek),
                    AllowedHours = u.ToAllowedHours(),
                    AppRules = u.ToAppRules()
                }).ToList()
            };

            _settingsStore.Save(settings);
            StatusText.Text = UiText.Get("Saved");

            // Today's stats are redrawn for the open user after saving.
            if (_selected is not null)
            {
                UpdateDetailStats(_selected);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, UiText.Get("SaveFailed"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnFillWeekClick(object sender, RoutedEventArgs e)
    {
        // Needs an open user and a valid minute count; the card is then changed and redisplayed
        // without a pull.
        if (!TryGetSelectedForBatch(out var user, out var minutes))
        {
            return;
        }

        user.FillAllDays(minutes);
        ShowDetail(user, syncFromUiFirst: false);
        StatusText.Text = UiText.Format("FillAll", minutes, user.UserName);
    }

    private void OnFillWeekdaysClick(object sender, RoutedEventArgs e)
    {
        if (!TryGetSelectedForBatch(out var user, out var minutes))
        {
            return;
        }

        user.FillWeekdays(minutes);
        ShowDetail(user, syncFromUiFirst: false);
        StatusText.Text = UiText.Format("FillSunThu", minutes, user.UserName);
    }

    private void OnFillWeekendClick(object sender, RoutedEventArgs e)
    {
        if (!TryGetSelectedForBatch(out var user, out var minutes))
        {
            return;
        }

        user.FillWeekend(minutes);
        ShowDetail(user, syncFromUiFirst: false);
        StatusText.Text = UiText.Format("FillFriSat", minutes, user.UserName);
    }

    /// <summary>
    /// user is assigned before the null check because out parameters must be set on every path;
    /// callers use it only when true.
    /// </summary>
    private bool TryGetSelectedForBatch(out UserCardViewModel user, out int minutes)
    {
        user = _selected!;
        minutes = 0;

        if (_selected is null)
        {
            MessageBox.Show(
                this,
                UiText.Get("OpenUserFirst"),
                UiText.Get("BatchFill"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return false;
        }

        // A whole number of zero or more is required: "45" gives 45, while "", "-1" or "4.5" show
        // the warning.
        if (!int.TryParse(FillMinutesBox.Text?.Trim(), out minutes) || minutes < 0)
        {
            MessageBox.Show(
                this,
                UiText.Get("EnterMinutes"),
                UiText.Get("BatchFill"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }

        return true;
    }

    private void OnResetUsageClick(object sender, RoutedEventArgs e)
    {
        if (_selected is null)
        {
            MessageBox.Show(this, UiText.Get("OpenUserFirst"), UiText.Get("ResetUsageTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Asks for confirmation before clearing today's usage.
        var confirm = MessageBox.Show(
            this,
            UiText.Format("ResetUsageConfirm", _selected.UserName),
            UiText.Get("ResetUsageTitle"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        var usage = _usageStore.Load();
        // Load, change, save: only this account's minutes are set to zero in the usage file, and
        // the card follows.
        _usageStore.SetMinutesUsed(usage, _selected.UserName, 0);
        _usageStore.Save(usage);
        _selected.MinutesUsed = 0;

        // Sign-in is allowed again for the account; on failure the usage stays reset and the
        // message includes the gate's error.
        if (LocalAccountGate.TrySetLogonAllowed(_selected.UserName, allowed: true, out var gateError))
        {
            _selected.WindowsAccountEnabled = true;
            StatusText.Text = UiText.Format("UsageReset", _selected.UserName);
        }
        else
        {
            StatusText.Text = UiText.Format("UsageResetGateFail", _selected.UserName, gateError ?? "");
        }

        UpdateDetailStats(_selected);
    }

    private void OnClearTamperClick(object sender, RoutedEventArgs e)
    {
        var confirm = MessageBox.Show(
            this,
            UiText.Get("ClearTamperConfirm"),
            UiText.Get("ClearTamperTitle"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        // Clears the flag, then refreshes so the banner reflects the new clock state.
        _clockGuard.ClearTamper();
        UpdateServiceStatus();
        StatusText.Text = UiText.Get("TamperCleared");
    }

    private void OnInstallServiceClick(object sender, RoutedEventArgs e) => RunScript("install-service.ps1");

    private void OnUninstallServiceClick(object sender, RoutedEventArgs e) => RunScript("uninstall-service.ps1");

    private void OnStartServiceClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Errors from starting or stopping the service go to a message box; the status is
            // refreshed only on success.
            ServiceControl.Start();
            UpdateServiceStatus();
            StatusText.Text = UiText.Get("ServiceStarted");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, UiText.Get("StartService"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnStopServiceClick(object sender, RoutedEventArgs e)
    {
        try
        {
            ServiceControl.Stop();
            UpdateServiceStatus();
            StatusText.Text = UiText.Get("ServiceStopped");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, UiText.Get("StopService"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void RunScript(string scriptName)
    {
        try
        {
            // Scripts are looked for in a scripts folder under the root found by FindRepoRoot.
            var root = FindRepoRoot();
            var script = Path.Combine(root, "scripts", scriptName);
            if (!File.Exists(script))
            {
                MessageBox.Show(this, UiText.Format("ScriptMissing", script), UiText.Get("Service"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The runas verb needs shell execution and raises an elevation prompt; declining it
            // throws, and the catch shows that error. The path is quoted so folders with spaces
            // work.
            Process.Start(new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -ExecutionPolicy Bypass -File \"{script}\"",
                UseShellExecute = true,
                Verb = "runas"
            });

            StatusText.Text = UiText.Format("ScriptLaunched", scriptName);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, UiText.Get("ServiceScript"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Walks up from the app's base directory until a folder holds TimeControl.sln; if none does,
    /// the base directory itself is used, so scripts are then expected under it.
    /// </summary>
    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null)
        {
            if (File.Exists(Path.Combine(dir.FullName, "TimeControl.sln")))
            {
                return dir.FullName;
            }

            dir = dir.Parent;
        }

        return AppContext.BaseDirectory;
    }

    /// <summary>
    /// Turns blank, non-numeric or negative text into the fallback.
    /// </summary>
    private static int ParseNonNegative(string? text, int fallback)
    {
        if (!int.TryParse(text?.Trim(), out var parsed) || parsed < 0)
        {
            return fallback;
        }

        return parsed;
    }

    /// <summary>
    /// Non-numeric text gives the fallback; numbers are forced into range, so "30" with bounds 0
    /// and 23 gives 23, and "-4" gives 0.
    /// </summary>
    private static int ParseClamped(string? text, int fallback, int min, int max)
    {
        if (!int.TryParse(text?.Trim(), out var parsed))
        {
            return fallback;
        }

        return Math.Clamp(parsed, min, max);
    }
}
