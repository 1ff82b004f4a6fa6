/*
 * One value marks the stage the organise flow has reached, from Start through to Results.
 */
namespace Tidy.Presentation.ViewModels;

/// <summary>Where the organise flow currently is.</summary>
public enum OrganizeState
{
    Start,
    Scanning,
    Review,
    Problem,
    Applying,
    /// <summary>Finished — successfully, cancelled, or with per-file problems.</summary>
    Results,
}
