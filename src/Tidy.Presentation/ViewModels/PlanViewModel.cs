/*
 * Wraps one plan from the engine for the review screen: the plan and its id, whether any move is
 * ready, and the sentences said when the plan appears and when the confirmation card opens. Create
 * counts the moves once, so every value is fixed at construction.
 */
using Tidy.Contracts;
using Tidy.Presentation.Formatting;

namespace Tidy.Presentation.ViewModels;

/// <summary>The plan the person reviews before anything is moved.</summary>
public sealed class PlanViewModel
{
    private PlanViewModel(TidyPlan plan, string announcement, string confirmTitle, string confirmSummary, bool hasReady)
    {
        Plan = plan;
        Announcement = announcement;
        ConfirmTitle = confirmTitle;
        ConfirmSummary = confirmSummary;
        HasReady = hasReady;
    }

    /// <summary>The plan exactly as the engine made it; applying sends this one back.</summary>
    public TidyPlan Plan { get; }

    public string PlanId => Plan.PlanId;

    /// <summary>True when at least one move is ready, which is what Apply needs.</summary>
    public bool HasReady { get; }

    public string Announcement { get; }

    public string ConfirmTitle { get; }

    public string ConfirmSummary { get; }

    public static PlanViewModel Create(TidyPlan plan, ValueFormat format)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(format);

        var ready = plan.Moves.Where(move => move.Readiness == MoveReadiness.Ready).ToList();
        var blocked = plan.Moves.Count - ready.Count;
        var folders = ready.Select(move => move.DestinationFolder).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        var folderName = DisplayText.Reveal(PathText.LastSegment(plan.Root.Path), DisplayText.NameMaximumLength);

        // Example: "Plan for Downloads: 12 files ready to move, 1 file will not be moved, 4 items
        // left where they are. Nothing has been moved yet."
        var parts = new List<string> { format.Count(ready.Count, "file", "files") + " ready to move" };
        if (blocked > 0)
        {
            parts.Add(format.Count(blocked, "file", "files") + " will not be moved");
        }

        if (plan.Skipped.Count > 0)
        {
            parts.Add(format.Count(plan.Skipped.Count, "item", "items") + " left where they are");
        }

        var announcement = $"Plan for {folderName}: {string.Join(", ", parts)}. Nothing has been moved yet.";
        var confirmTitle = ready.Count == 1 ? "Move 1 file?" : $"Move {format.Number(ready.Count)} files?";
        var confirmSummary =
            $"Tidy will move {format.Count(ready.Count, "file", "files")} into {format.Count(folders, "folder", "folders")} " +
            $"in {folderName}, and records every move in History. {Wording.NotATransaction}";
        return new PlanViewModel(plan, announcement, confirmTitle, confirmSummary, ready.Count > 0);
    }
}
