using System.Collections.ObjectModel;
using TimeControl.Shared;

namespace TimeControl.Admin;

/// <summary>An editable app rule on a person's page.</summary>
public sealed class AppRuleViewModel : ViewModelBase
{
    private string _executableName = string.Empty;
    private string _displayName = string.Empty;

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

    public AppRuleMode Mode { get; set; }

    public ObservableCollection<TimeWindowViewModel> Windows { get; } = new();

    /// <summary>Like AppRule.Normalize: a mode that works by time windows keeps at least one.</summary>
    public void EnsureDefaultWindow()
    {
        if (Mode != AppRuleMode.AlwaysBlocked && Windows.Count == 0)
        {
            Windows.Add(new TimeWindowViewModel());
        }
    }
}
