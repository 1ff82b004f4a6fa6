/*
 * Says why a folder could not be planned: a title and guidance worded by the folder status, and the
 * engine's or the fault's own detail with hidden characters spelled out. FromResult reads a plan
 * result; FromDefect reads an exception from Tidy's own code, worded as a failed scan.
 */
using Tidy.Contracts;
using Tidy.Presentation.Formatting;

namespace Tidy.Presentation.ViewModels;

/// <summary>The Problem screen: a folder that could not be scanned into a plan.</summary>
public sealed class FolderProblemViewModel
{
    private FolderProblemViewModel((string Title, string Guidance) wording, string? detail)
    {
        Title = wording.Title;
        Guidance = wording.Guidance;
        Detail = detail;
    }

    public string Title { get; }

    /// <summary>What to do next, in plain words.</summary>
    public string Guidance { get; }

    /// <summary>The engine's or the fault's own wording; null when there is none.</summary>
    public string? Detail { get; }

    public string Announcement => $"{Title}. {Guidance}";

    public static FolderProblemViewModel FromResult(PlanResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        return new FolderProblemViewModel(Wording.FolderProblem(result.Status), DisplayText.Reveal(result.StatusDetail));
    }

    public static FolderProblemViewModel FromDefect(Exception defect)
    {
        ArgumentNullException.ThrowIfNull(defect);
        return new FolderProblemViewModel(
            Wording.FolderProblem(FolderStatus.Failed),
            DisplayText.Reveal($"{defect.GetType().Name}: {defect.Message}"));
    }
}
