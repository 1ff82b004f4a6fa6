/*
 * Holds the one activity that moves files in this window. TryEnter takes the gate only while it is
 * free, and Exit frees it again. Each change is raised, so the commands on both pages can ask
 * again whether they may run.
 */
using Tidy.Presentation.Mvvm;

namespace Tidy.Presentation.ViewModels;

/// <summary>The window's single mutation gate: at most one apply, undo or recovery at a time.</summary>
public sealed class MutationGate : ObservableObject
{
    private Activity _current;

    /// <summary>The activity holding the gate; <see cref="Activity.None"/> when it is free.</summary>
    public Activity Current
    {
        get => _current;
        private set
        {
            if (SetProperty(ref _current, value))
            {
                OnPropertyChanged(nameof(IsBusy));
            }
        }
    }

    public bool IsBusy => Current != Activity.None;

    /// <summary>Takes the gate for <paramref name="activity"/>; false when another activity holds it.</summary>
    public bool TryEnter(Activity activity)
    {
        if (IsBusy)
        {
            return false;
        }

        Current = activity;
        return true;
    }

    /// <summary>Frees the gate.</summary>
    public void Exit() => Current = Activity.None;
}
