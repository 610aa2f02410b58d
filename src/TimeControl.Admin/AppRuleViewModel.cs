using System.Collections.ObjectModel;
using TimeControl.Shared;
using UiText = TimeControl.Shared.Localization.UiText;

namespace TimeControl.Admin;

/// <summary>An editable app rule on a person's page.</summary>
public sealed class AppRuleViewModel : ViewModelBase
{
    private string _executableName = string.Empty;
    private string _displayName = string.Empty;
    private AppRuleMode _mode;

    /// <summary>The rule's "When to block" choice: each mode with its label.</summary>
    public static string ModeLabel => UiText.Get("AppMode");

    /// <summary>
    /// Built anew on each read, so the labels follow the current UI language.
    /// </summary>
    public static IReadOnlyList<KeyValuePair<AppRuleMode, string>> ModeChoices => new KeyValuePair<AppRuleMode, string>[]
    {
        new(AppRuleMode.AlwaysBlocked, UiText.Get("AppModeAlways")),
        new(AppRuleMode.BlockedDuringWindows, UiText.Get("AppModeDuring")),
        new(AppRuleMode.AllowedOnlyDuringWindows, UiText.Get("AppModeAllowedOnly"))
    };

    public string ExecutableName
    {
        get => _executableName;
        set => Set(ref _executableName, value);
    }

    public string DisplayName
    {
        get => _displayName;
        set => Set(ref _displayName, value);
    }

    public AppRuleMode Mode
    {
        get => _mode;
        set
        {
            // When Set reports a change, a mode that uses time windows gets its first window
            // straight away.
            if (Set(ref _mode, value))
            {
                EnsureDefaultWindow();
            }
        }
    }

    public ObservableCollection<TimeWindowViewModel> Windows { get; } = new();

    /// <summary>Like AppRule.Normalize: a mode that works by time windows keeps at least one.</summary>
    public void EnsureDefaultWindow()
    {
        // AlwaysBlocked needs no window, so none is added; windows already in the list are kept
        // when switching to it.
        if (Mode != AppRuleMode.AlwaysBlocked && Windows.Count == 0)
        {
            Windows.Add(new TimeWindowViewModel());
        }
    }
}
