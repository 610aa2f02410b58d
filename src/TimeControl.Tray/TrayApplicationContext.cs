/*
 * Keeps a notification-area icon showing how many minutes the current user has left today. A
 * five-second timer, the Refresh menu item, a double-click and the constructor all call
 * UpdateStatus. On each call it reloads settings, usage and remote overrides from their stores and
 * rewrites the icon text. Hide and thread exit stop the timer and dispose the icons.
 */
using TimeControl.Shared;
using TimeControl.Shared.Localization;
using TimeControl.Shared.Remote;

namespace TimeControl.Tray;

internal sealed class TrayApplicationContext : ApplicationContext
{
    private readonly NotifyIcon _icon;
    private readonly System.Drawing.Icon _appIcon;
    private readonly System.Windows.Forms.Timer _timer;
    private readonly SettingsStore _settingsStore = new();
    private readonly UsageStore _usageStore = new();
    private readonly string _userName;

    public TrayApplicationContext()
    {
        _userName = Environment.UserName;
        // Falls back to a clone of the stock application icon when extraction returns null, so the
        // Dispose in ExitThreadCore releases a private copy rather than the shared system icon.
        _appIcon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath)
            ?? (System.Drawing.Icon)System.Drawing.SystemIcons.Application.Clone();

        _icon = new NotifyIcon
        {
            Visible = true,
            Text = UiText.Get("Brand"),
            Icon = _appIcon
        };

        var menu = new ContextMenuStrip();
        menu.Items.Add(UiText.Get("TrayRefresh"), null, (_, _) => UpdateStatus());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(UiText.Get("TrayHide"), null, (_, _) =>
        {
            _icon.Visible = false;
            ExitThread();
        });
        if (UiLocale.IsArabic)
        {
            menu.RightToLeft = RightToLeft.Yes;
        }

        _icon.ContextMenuStrip = menu;
        _icon.DoubleClick += (_, _) => UpdateStatus(showBalloon: true);

        _timer = new System.Windows.Forms.Timer { Interval = 5000 };
        _timer.Tick += (_, _) => UpdateStatus();
        _timer.Start();

        UpdateStatus(showBalloon: true);
    }

    private void UpdateStatus(bool showBalloon = false)
    {
        try
        {
            var settings = _settingsStore.Load();
            var usage = _usageStore.Load();
            var user = _settingsStore.FindUser(settings, _userName);

            // A user missing from settings or disabled is shown as not limited, and the
            // remaining-time calculation is skipped.
            if (user is null || !user.Enabled)
            {
                _icon.Text = TruncateTip(UiText.Get("TrayNotLimited"));
                _icon.Icon = _appIcon;
                if (showBalloon)
                {
                    _icon.ShowBalloonTip(2500, UiText.Get("Brand"), UiText.Get("TrayNoLimitBalloon"), ToolTipIcon.Info);
                }

                return;
            }

            var limit = user.GetTodayLimitMinutes();
            var used = _usageStore.GetMinutesUsed(usage, _userName);
            var remote = RemoteOverrideStore.Load();
            var remoteUser = remote.Users.FirstOrDefault(u =>
                string.Equals(u.UserName, _userName, StringComparison.OrdinalIgnoreCase));
            // The bonus is passed to RemainingMinutes and added to the day's limit for the tooltip
            // total. For example, a limit of 120 and a bonus of 30 show 150.
            var bonus = RemoteOverrideStore.EffectiveBonusMinutes(remoteUser, CalendarDates.TodayKey());
            var remaining = TimeMath.RemainingMinutes(limit, used, bonus);
            var hours = user.GetEffectiveAllowedHours();
            var inBlackout = !user.IsInAllowedHoursNow();
            var totalToday = limit + bonus;

            // The full tooltip goes only to the balloon, while the icon text gets a shorter form
            // passed through TruncateTip.
            var tooltip = UiText.Format("TrayTip", $"{remaining:0.#}", totalToday, hours.Summary);
            _icon.Text = TruncateTip(UiText.Format("TrayLeft", $"{remaining:0.#}"));
            _icon.Icon = _appIcon;

            // Outside allowed hours, the blackout text replaces both the balloon message and the
            // icon text, whatever time remains.
            if (inBlackout)
            {
                tooltip = UiText.Format("TrayTipBlackout", hours.Summary, $"{remaining:0.#}");
                _icon.Text = TruncateTip(UiText.Get("TrayBlackout"));
            }

            if (showBalloon)
            {
                _icon.ShowBalloonTip(3000, UiText.Get("Brand"), tooltip, ToolTipIcon.Info);
            }
        }
        catch (Exception ex)
        {
            // Any failure while loading or calculating keeps the current icon image and shows a
            // generic error text. The exception message appears only in a balloon.
            _icon.Text = TruncateTip(UiText.Get("TrayError"));
            if (showBalloon)
            {
                _icon.ShowBalloonTip(3000, UiText.Get("Brand"), ex.Message, ToolTipIcon.Error);
            }
        }
    }

    /// <summary>
    /// Text of 63 characters or fewer passes unchanged. Longer text keeps its first 60 characters
    /// plus an ellipsis, so a 70-character text becomes 63.
    /// </summary>
    private static string TruncateTip(string text) =>
        text.Length <= 63 ? text : text[..60] + "...";

    /// <summary>
    /// Also runs after Hide, because ExitThread calls ExitThreadCore. Hiding the icon before
    /// disposal removes it from the notification area.
    /// </summary>
    protected override void ExitThreadCore()
    {
        _timer.Stop();
        _icon.Visible = false;
        _icon.Dispose();
        _appIcon.Dispose();
        base.ExitThreadCore();
    }
}
