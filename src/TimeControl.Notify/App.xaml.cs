/*
 * Runs the notification program: applies the saved or default UI language, reads a countdown
 * length and an optional blocked-app label from the command line, then shows one MainWindow built
 * from them.
 */
using System;
using System.Windows;
using TimeControl.Shared.Localization;

namespace TimeControl.Notify
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // The language is applied before any window exists, so every text lookup in MainWindow
            // uses it.
            UiLocale.ApplySavedOrDefault();
            base.OnStartup(e);

            // 300 seconds is kept when --seconds is absent or its value is not an int; negative
            // values pass through and MainWindow clamps them to 0.
            var seconds = 300;
            string? appBlocked = null;
            for (var i = 0; i < e.Args.Length; i++)
            {
                if (string.Equals(e.Args[i], "--seconds", StringComparison.OrdinalIgnoreCase) &&
                    i + 1 < e.Args.Length &&
                    int.TryParse(e.Args[i + 1], out var parsed))
                {
                    seconds = parsed;
                    continue;
                }

                if (string.Equals(e.Args[i], "--app-blocked", StringComparison.OrdinalIgnoreCase) &&
                    i + 1 < e.Args.Length)
                {
                    // A later --app-blocked overrides an earlier one; surrounding spaces and quote
                    // characters are stripped from the label.
                    appBlocked = e.Args[i + 1].Trim().Trim('"');
                }
            }

            var window = new MainWindow(seconds, appBlocked);
            window.Show();
        }
    }
}
