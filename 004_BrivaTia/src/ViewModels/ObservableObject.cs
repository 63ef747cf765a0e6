using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BrivaTia.ViewModels;

/// <summary>
/// The smallest amount of plumbing the window needs -- each ViewModel
/// raises PropertyChanged only when the value actually differs.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        // Default equality compares references for types that do not override Equals, so a new but
        // equal instance still raises.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }

    /// <summary>
    /// Used for values with no backing field to compare.
    /// </summary>
    protected void Raise(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
