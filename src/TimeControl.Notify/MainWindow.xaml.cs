/*
 * Shows a countdown window that ticks once per second and closes itself at zero. If a blocked-app
 * label is given, the heading and body name that app and the dismiss button closes the window.
 * Otherwise, dismissing minimizes the window, and while it stays minimized its title carries the
 * remaining time, refreshed on every tick.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using TimeControl.Shared.Localization;

namespace TimeControl.Notify
{
    public partial class MainWindow : Window
    {
        private readonly DispatcherTimer _timer;
        private int _remainingSeconds;
        /// <summary>
        /// Set once from whether the label has any non-space text; it decides both the message
        /// shown and what dismissing does.
        /// </summary>
        private readonly bool _appBlockedMode;

        public MainWindow(int remainingSeconds, string? appBlockedLabel = null)
        {
            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };

            InitializeComponent();
            FlowDirection = UiLocale.IsArabic ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight;
            // Clamping means a start of -5 becomes 0, so the window shows 00:00 and closes on the
            // first tick.
            _remainingSeconds = Math.Max(0, remainingSeconds);
            _appBlockedMode = !string.IsNullOrWhiteSpace(appBlockedLabel);
            Title = UiText.Get("NotifyTitle");
            HeadingText.Text = UiText.Get("NotifyHeading");
            BodyText.Text = UiText.Get("NotifyBody");
            DismissButton.Content = UiText.Get("NotifyDismiss");
            if (_appBlockedMode)
            {
                HeadingText.Text = UiText.Get("NotifyAppBlockedHeading");
                BodyText.Text = UiText.Format("NotifyAppBlockedBody", appBlockedLabel?.Trim() ?? string.Empty);
            }

            UpdateText();

            _timer.Tick += OnTick;
            _timer.Start();
        }

        private void OnTick(object? sender, EventArgs e)
        {
            // This branch only runs when the countdown started at zero, because a count that
            // reaches zero below stops the timer in the same tick.
            if (_remainingSeconds <= 0)
            {
                _timer.Stop();
                Close();
                return;
            }

            _remainingSeconds--;
            UpdateText();
            if (_remainingSeconds <= 0)
            {
                _timer.Stop();
                Close();
            }
        }

        private void UpdateText()
        {
            // For example, 125 seconds shows 02:05; minutes are not capped, so 6000 seconds shows
            // 100:00.
            var minutes = _remainingSeconds / 60;
            var seconds = _remainingSeconds % 60;
            CountdownText.Text = $"{minutes:00}:{seconds:00}";
            // Only a minimized window gets the countdown in its title, so it stays visible from
            // the taskbar.
            if (WindowState == WindowState.Minimized)
                Title = UiText.Get("NotifyTitle") + ": " + CountdownText.Text;
        }

        private void OnDismissClick(object sender, RoutedEventArgs e)
        {
            if (_appBlockedMode)
            {
                Close();
                return;
            }

            WindowState = WindowState.Minimized;
            ShowInTaskbar = true;
            Title = UiText.Get("NotifyTitle") + ": " + CountdownText.Text;
        }
    }
}
