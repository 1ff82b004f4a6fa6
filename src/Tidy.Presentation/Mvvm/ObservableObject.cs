/*
 * Base for view models. SetProperty compares values with the default equality comparer, writes the
 * field, then notifies. OnPropertyChanged takes the caller's member name when none is passed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Tidy.Presentation.Mvvm;

/// <summary>
/// A base for view models that tells bindings when one of its properties changes.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Stores a new value and raises <see cref="PropertyChanged"/>, but only when the value differs.
    /// </summary>
    /// <returns>True when the value changed.</returns>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Equal values return early without notifying, so assigning the same value again, such as
        // null over null, refreshes no binding.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        // The field is written before the event is raised, so handlers that read the property see
        // the new value.
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    /// <summary>Raises <see cref="PropertyChanged"/> for the named property.</summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
