using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TimeControl.Admin;

/// <summary>Property-changed plumbing shared by the Admin view models (plain .NET, so the tests compile them).</summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged(string propertyName) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Returns false and raises nothing when the value equals the current one. Callers use the
    /// result to raise dependent notifications only on real changes.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
