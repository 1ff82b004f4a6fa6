namespace Tidy.Presentation.ViewModels;

/// <summary>
/// Checkpoints in the written journal reported during an apply, so the process
/// in the window matches reality — and so the history list can refresh the
/// moment a change actually exists, instead of waiting for the whole run.
/// </summary>
public enum ApplyStage
{
    /// <summary>The target folder is being opened for enumeration.</summary>
    CheckingFolder,
    /// <summary>The journal is written; files are now moving.</summary>
    Moving,
}
