/*
 * Names the single destructive operation running; None means nothing is in flight.
 */
namespace Tidy.Presentation.ViewModels;

/// <summary>A destructive operation in flight, which the whole UI waits on.</summary>
public enum Activity
{
    None,
    Applying,
    Undoing,
    /// <summary>Rebuilding history from both logs after the index was lost.</summary>
    Recovering,
}
