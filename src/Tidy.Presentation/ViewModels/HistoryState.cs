/*
 * Keeps Loading and Unavailable apart from Empty, so nothing pending shows as empty.
 */
namespace Tidy.Presentation.ViewModels;

/// <summary>What the History page is showing. Loading is never "Empty".</summary>
public enum HistoryState
{
    Loading,
    Empty,
    Unavailable,
    List,
}
