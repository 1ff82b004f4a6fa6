/*
 * Turns an engine result into the screen's wording for one run. FromApply and FromUndo tally each
 * file outcome with Count, pick a title, tone and guidance by run status, then fill the remaining
 * init-only properties through an object initializer. FromFault covers a run that ended on an
 * exception. OutcomeRowViewModel builds each file's line from one MoveOutcome. The per-file
 * wording comes from Wording, and paths are made relative to the root folder. Every value is fixed
 * at construction and nothing is shared between instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tidy.Contracts;
using Tidy.Presentation.Formatting;

namespace Tidy.Presentation.ViewModels;

/// <summary>
/// Everything the screen says about one apply or undo run: how many files moved, whether
/// anything needs attention, and what each file ended up as.
/// </summary>
public sealed class RunResultViewModel
{
    /// <summary>
    /// Only the three factories create instances. The constructor fills what every result has, and
    /// each factory's initializer fills the rest afterwards.
    /// </summary>
    private RunResultViewModel(
        bool isUndo,
        RunStatus? status,
        string title,
        Tone tone,
        string? guidance,
        string detail)
    {
        IsUndo = isUndo;
        Status = status;
        Title = title;
        Tone = tone;
        Guidance = guidance;
        Detail = detail;
        // These empty defaults are what a FromFault result keeps, since no initializer follows it
        // there: HasOutcomes reads false and the counts line is empty rather than null.
        CountsText = string.Empty;
        Outcomes = Array.Empty<OutcomeRowViewModel>();
    }

    public bool IsUndo { get; }
    /// <summary>
    /// Null only for a result from FromFault, where the engine returned nothing.
    /// </summary>
    public RunStatus? Status { get; }

    /// <summary>The headline: what happened.</summary>
    public string Title { get; }

    /// <summary>The line role the result card is drawn in.</summary>
    public Tone Tone { get; }

    /// <summary>What matters next, in plain words, or null when there is nothing to add.</summary>
    public string? Guidance { get; }

    /// <summary>The engine's wording, kept available (max 4,096 characters).</summary>
    public string Detail { get; private init; }

    /// <summary>The journal operation, when this run reached it.</summary>
    public string? OperationId { get; private init; }

    /// <summary>A sentence above the table naming the operation, or null when it never started.</summary>
    public string? OperationText { get; private init; }
    /// <summary>
    /// Each outcome lands in exactly one of these four counts, so together they always equal the
    /// number of outcomes.
    /// </summary>
    public int Moved { get; private init; }
    public int NotMoved { get; private init; }
    public int NotAttempted { get; private init; }
    public int Unknown { get; private init; }

    /// <summary>Counts in reading order: "14 moved · 2 not moved · 1 not attempted".</summary>
    public string CountsText { get; private init; }

    /// <summary>
    /// One row per engine outcome, in the engine's order; empty for a fault.
    /// </summary>
    public IReadOnlyList<OutcomeRowViewModel> Outcomes { get; private init; }
    public bool HasOutcomes => Outcomes.Count > 0;

    /// <summary>Folders an undo removed because Tidy had created them and they are empty now.</summary>
    public string? FoldersRemovedText { get; private init; }

    /// <summary>
    /// Null for refusals and faults, which have no run time to report.
    /// </summary>
    public string? DurationText { get; private init; }

    /// <summary>True only for a finished apply that moved something, with an operation to undo.</summary>
    public bool CanUndo => !IsUndo && Moved > 0 && OperationId is not null;

    /// <summary>The whole result as one text to announce.</summary>
    public string Announcement => Guidance is null ? $"{Title}." : $"{Title}. {Guidance}";

    /// <summary>
    /// Count sorts the outcomes into buckets, a status switch picks the wording, and the rows are
    /// built from the same outcomes. rootPath is used only by the rows to shorten paths. Completed earns
    /// Success tone only when every outcome is Succeeded. For example, Completed with 14 of 16 succeeded
    /// fails the first arm and falls through to the Warning arm, whose guidance comes from
    /// ProblemSentences.
    /// </summary>
    public static RunResultViewModel FromApply(ApplyResult result, string rootPath, ValueFormat format)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(format);

        // With undo false, a ReconciledMoved outcome counts as Unknown here, not as moved.
        Counts counts = Count(result.Outcomes, undo: false);
        int total = result.Outcomes.Count;
        // The total > 0 guard stops an empty result from passing as "everything moved" (0 == 0)
        // and showing Success. Instead it takes the Warning arm, where ProblemSentences says no
        // outcomes were reported.
        bool everything = total > 0 && counts.Moved == total;
        (string title, Tone tone, string guidance) = result.Status switch
        {
            RunStatus.Completed when everything => (
                counts.Moved == 1 ? "Done: 1 file moved" : $"Done: {format.Count(counts.Moved, "file", "files")} moved",
                Tone.Success,
                "Every move is recorded in History, where you can undo it while it is among the most recent 100 operations."),
            RunStatus.Completed or RunStatus.CompletedWithProblems => (
                $"{format.Number(counts.Moved)} of {format.Count(total, "file", "files")} moved",
                Tone.Warning,
                ProblemSentences(counts, undo: false, format)),
            RunStatus.Canceled => (
                $"Stopped: {format.Number(counts.Moved)} of {format.Count(total, "file", "files")} moved",
                Tone.Warning,
                "Tidy stopped between two files. The files listed as moved are in their new folders and recorded in History; the others were not touched."),
            RunStatus.NothingToDo => (
                "Nothing was moved",
                Tone.Neutral,
                "None of the planned moves could be attempted. Nothing was changed."),
            RunStatus.Rejected => Refused(result.Rejection, undo: false),
            RunStatus.JournalFailed => (
                "Stopped: the journal could not be written",
                Tone.Danger,
                "The files listed as moved were moved. Tidy checks any file whose outcome was not recorded: choose Check now in History."),
            _ => (
                "Finished with an unrecognised result",
                Tone.Warning,
                "This version of Tidy does not recognise how the run ended. Check each file below; do not assume a file moved unless it says so."),
        };

        // The engine's status detail is passed through DisplayText.Reveal with a 4,096-character
        // cap. OperationText exists only when the journal gave an operation id, and that id is
        // what CanUndo needs.
        return new RunResultViewModel(false, result.Status, title, tone, guidance,
            DisplayText.Reveal(result.StatusDetail, DisplayText.DefaultMaximumLength, allowLineBreaks: false))
        {
            OperationId = result.OperationId,
            OperationText = result.OperationId is null ? null : $"Recorded in History as operation {result.OperationId}.",
            Moved = counts.Moved,
            NotMoved = counts.NotMoved,
            NotAttempted = counts.NotAttempted,
            Unknown = counts.Unknown,
            CountsText = DescribeCounts(counts, undo: false, format),
            Outcomes = [.. result.Outcomes.Select(outcome => new OutcomeRowViewModel(outcome, rootPath, undo: false))],
            DurationText = result.Status == RunStatus.Rejected ? null : $"Took {format.Duration(result.Duration)}",
        };
    }

    /// <summary>
    /// This mirrors FromApply, with these differences: ReconciledMoved outcomes count as moved back, a
    /// complete success has null guidance, so Announcement is just the title, OperationText is
    /// never set, and the removed folders get their own line.
    /// </summary>
    public static RunResultViewModel FromUndo(UndoResult result, string rootPath, ValueFormat format)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(format);

        Counts counts = Count(result.Outcomes, undo: true);
        int total = result.Outcomes.Count;
        // The same empty-result guard as in FromApply: with no outcomes, Completed cannot read as a
        // full success.
        bool everything = total > 0 && counts.Moved == total;
        (string title, Tone tone, string? guidance) = result.Status switch
        {
            RunStatus.Completed when everything => (
                counts.Moved == 1 ? "Done: 1 file moved back" : $"Done: {format.Count(counts.Moved, "file", "files")} moved back",
                Tone.Success,
                null),
            RunStatus.Completed or RunStatus.CompletedWithProblems => (
                $"{format.Number(counts.Moved)} of {format.Count(total, "file", "files")} moved back",
                Tone.Warning,
                ProblemSentences(counts, undo: true, format)),
            RunStatus.Canceled => (
                $"Stopped: {format.Number(counts.Moved)} of {format.Count(total, "file", "files")} moved back",
                Tone.Warning,
                "Tidy stopped between two files. The files listed as moved back are back; the others are still in their new folders. Choose Undo again to continue."),
            RunStatus.NothingToDo => (
                "Nothing to move back",
                Tone.Neutral,
                "By the journal's record, no file of this operation is still in its new place. Nothing was moved."),
            RunStatus.Rejected => Refused(result.Rejection, undo: true),
            RunStatus.JournalFailed => (
                "Stopped: the journal could not be written",
                Tone.Danger,
                "The files listed as moved back were moved back. Tidy checks any file whose outcome was not recorded: choose Check now."),
            _ => (
                "Finished with an unrecognised result",
                Tone.Warning,
                "This version of Tidy does not recognise how the undo ended. Check each file below; do not assume a file moved back unless it says so."),
        };

        // Null when no folder was removed, so the line is hidden. Otherwise each name is passed
        // through Reveal, capped at 300 characters, and the names are joined by commas into one
        // sentence ending in a full stop.
        string? folders = result.FoldersRemoved.Count == 0
            ? null
            : "Removed the empty folders Tidy had created: " +
              string.Join(", ", result.FoldersRemoved.Select(name => DisplayText.Reveal(name, DisplayText.NameMaximumLength, false))) + ".";

        // OperationId is kept for reference, but CanUndo stays false because IsUndo is true.
        return new RunResultViewModel(true, result.Status, title, tone, guidance,
            DisplayText.Reveal(result.StatusDetail, DisplayText.DefaultMaximumLength, allowLineBreaks: false))
        {
            OperationId = result.OperationId,
            Moved = counts.Moved,
            NotMoved = counts.NotMoved,
            NotAttempted = counts.NotAttempted,
            Unknown = counts.Unknown,
            CountsText = DescribeCounts(counts, undo: true, format),
            Outcomes = [.. result.Outcomes.Select(outcome => new OutcomeRowViewModel(outcome, rootPath, undo: true))],
            FoldersRemovedText = folders,
            DurationText = result.Status == RunStatus.Rejected ? null : $"Took {format.Duration(result.Duration)}",
        };
    }

    /// <summary>
    /// A run the engine never returned, because it ended on an exception. Said plainly.
    /// </summary>
    public static RunResultViewModel FromFault(Exception exception, bool undo = false)
    {
        // The detail shown is the exception's type name and message, for example "IOException: …",
        // capped at 4,096 characters. Status stays null, and all counts stay zero.
        ArgumentNullException.ThrowIfNull(exception);
        return new RunResultViewModel(
            isUndo: undo,
            status: null,
            title: "Tidy ran into an unexpected problem",
            tone: Tone.Danger,
            guidance: (undo ? "Tidy cannot show what the undo did." : "Tidy cannot show what the run did.") +
                      " Tidy records each move before it makes it, so History shows what happened. If a file was being moved at that moment, it shows as interrupted, and Check now finds out where it is.",
            detail: DisplayText.Reveal($"{exception.GetType().Name}: {exception.Message}", DisplayText.DefaultMaximumLength, allowLineBreaks: false));
    }

    /// <summary>
    /// A refusal is answered before anything runs, so nothing was changed.
    /// </summary>
    private static (string Title, Tone Tone, string Guidance) Refused(RejectionReason? reason, bool undo)
    {
        (string wording, string guidance) = reason switch
        {
            null => ("Tidy refused the request", "The engine did not say why."),
            _ => Wording.Rejection(reason.Value, undo),
        };
        // Every refusal is drawn in Danger tone and its guidance always starts with "Nothing was
        // changed." A null reason gets the generic wording above.
        return (wording, Tone.Danger, "Nothing was changed. " + guidance);
    }

    /// <summary>What happened to the files that did not move cleanly, in plain words.</summary>
    private static string ProblemSentences(Counts counts, bool undo, ValueFormat format)
    {
        // Builds the Warning guidance for Completed or CompletedWithProblems runs that did not move everything. For
        // example, on an apply with NotMoved 2, NotAttempted 1 and Unknown 0, it reads "3 files
        // were not moved and were left exactly where they were. Each file below says what
        // happened."
        var sentences = new List<string>();
        // Skipped and not-attempted files are reported together, since neither was moved.
        int notMoved = counts.NotMoved + counts.NotAttempted;
        string verb = undo ? "moved back" : "moved";
        if (notMoved > 0)
        {
            sentences.Add(notMoved == 1
                ? $"1 file was not {verb} and was left exactly where it was."
                : $"{format.Number(notMoved)} files were not {verb} and were left exactly where they were.");
            // The retry hint appears only for undo, where choosing Undo again picks up the files
            // left behind.
            if (undo)
            {
                sentences.Add("Resolve the conflicts, then choose Undo again to retry them.");
            }
        }
        if (counts.Unknown > 0)
        {
            // The apply wording points to History, because the apply screen has no Check now of
            // its own.
            string checkNow = undo ? "choose Check now" : "choose Check now in History";
            sentences.Add(counts.Unknown == 1
                ? $"For 1 file, the outcome is not known yet; to find out where it is, {checkNow}."
                : $"For {format.Number(counts.Unknown)} files, the outcome is not known yet; to find out where they are, {checkNow}.");
        }
        // Reached when nothing needs attention: either no outcomes came back at all (Moved is 0),
        // or every file moved but the status was still CompletedWithProblems or not a full success.
        if (sentences.Count == 0)
        {
            sentences.Add(counts.Moved == 0
                ? "Tidy reported no file outcomes, so no file is shown as moved. History shows what the journal recorded."
                : $"Every file was {verb}, but not every move went exactly as planned.");
        }
        // Always the closing sentence, pointing to the rows below.
        sentences.Add("Each file below says what happened.");
        return string.Join(" ", sentences);
    }

    /// <summary>
    /// Sorts each outcome into exactly one bucket. A ReconciledMoved counts as moved only during undo.
    /// Any other state, including ReconciledMoved during apply, falls to Unknown, so an unexpected state
    /// is never shown as moved.
    /// </summary>
    private static Counts Count(IReadOnlyList<MoveOutcome> outcomes, bool undo)
    {
        var counts = new Counts();
        foreach (MoveOutcome outcome in outcomes)
        {
            switch (outcome.State)
            {
                case MoveState.Succeeded:
                case MoveState.ReconciledMoved when undo:
                    counts.Moved++;
                    break;
                case MoveState.Failed:
                    counts.NotMoved++;
                    break;
                case MoveState.NotAttempted:
                    counts.NotAttempted++;
                    break;
                default:
                    counts.Unknown++;
                    break;
            }
        }
        return counts;
    }

    /// <summary>
    /// The moved count always appears, even when it is 0; the other counts appear only when
    /// nonzero. For example, Moved 14, NotMoved 2, NotAttempted 0 and Unknown 1 give "14 moved · 2
    /// not moved · 1 not known yet", with each number rendered by format.Number.
    /// </summary>
    private static string DescribeCounts(Counts counts, bool undo, ValueFormat format)
    {
        var parts = new List<string> { format.Number(counts.Moved) + " " + (undo ? "moved back" : "moved") };
        if (counts.NotMoved > 0) { parts.Add(format.Number(counts.NotMoved) + " " + (undo ? "not moved back" : "not moved")); }
        if (counts.NotAttempted > 0) { parts.Add(format.Number(counts.NotAttempted) + " not attempted"); }
        if (counts.Unknown > 0) { parts.Add(format.Number(counts.Unknown) + " not known yet"); }
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// A mutable tally, filled by Count and then only read by the factories and helpers.
    /// </summary>
    private sealed class Counts
    {
        public int Moved { get; set; }
        public int NotMoved { get; set; }
        public int NotAttempted { get; set; }
        public int Unknown { get; set; }
    }
}

/// <summary>One file's line in a run's table.</summary>
public sealed class OutcomeRowViewModel
{
    /// <summary>
    /// Internal so that only the run factories build rows. All display text passes through
    /// DisplayText.Reveal: 300 characters for the name and 4,096 for the paths and details.
    /// </summary>
    internal OutcomeRowViewModel(MoveOutcome outcome, string rootPath, bool undo)
    {
        Outcome = outcome;
        IsUndo = undo;

        // During undo the file sits at ToPath before moving back, so that path supplies the name.
        // During apply the name comes from FromPath.
        string primaryPath = undo ? outcome.ToPath : outcome.FromPath;
        Name = DisplayText.Reveal(PathText.LastSegment(primaryPath), DisplayText.NameMaximumLength, allowLineBreaks: false);
        From = DisplayText.Reveal(PathText.RelativeTo(outcome.FromPath, rootPath), DisplayText.DefaultMaximumLength, allowLineBreaks: false);
        To = DisplayText.Reveal(PathText.RelativeTo(outcome.ToPath, rootPath), DisplayText.DefaultMaximumLength, allowLineBreaks: false);

        Problem = outcome.Problem is { } problem ? Wording.ProblemLabel(problem) : null;
        // A Succeeded move that still carries a problem gets its own Warning label. All other
        // states take the standard label for that state.
        State = outcome.State == MoveState.Succeeded && outcome.Problem is not null
            ? new StatusLabel(undo ? "Moved back, with a problem" : "Moved, with a problem", Tone.Warning)
            : Wording.MoveStateLabel(outcome.State, undo);

        // The engine's own wording when it gave one; Tidy's rendering otherwise.
        string engine = DisplayText.Reveal(outcome.Detail, DisplayText.DefaultMaximumLength, allowLineBreaks: false);
        // Detail is never an empty string: it is either the engine's text, Tidy's explanation for
        // the state, or null when that explanation is empty.
        Detail = string.IsNullOrEmpty(engine) ? NullIfEmpty(Wording.MoveStateExplanation(outcome.State, undo)) : engine;
        // Guidance only appears for a Failed outcome that names a problem.
        Guidance = outcome.State == MoveState.Failed && outcome.Problem is { } skipped
            ? Wording.ProblemGuidance(skipped, undo)
            : null;
        // When the detail only repeats the guidance, keep it once.
        // The check is a case-insensitive substring test. For example, a detail of "file is open"
        // inside the guidance "The file is open elsewhere; close it and retry" is dropped so the
        // same words are not shown twice.
        if (Guidance is not null && Detail is not null && Guidance.Contains(Detail, StringComparison.OrdinalIgnoreCase))
        {
            Detail = null;
        }

        // Shown only when the journal failed to record this outcome.
        NotRecordedNote = outcome.Recorded
            ? null
            : "The journal could not record this outcome. Tidy checks where this file really is the next time it runs, or when you choose Check now.";

        string problemSuffix = Problem is null ? string.Empty : $" ({Problem})";
        // One sentence for screen readers. Null or empty parts are left out, so a row with only a
        // state reads as just "Name: state. From … to …."
        AccessibleText = string.Join(" ", new[]
        {
            $"{Name}: {State.Text}{problemSuffix}. From {From} to {To}.",
            Detail,
            Guidance,
            NotRecordedNote,
        }.Where(part => !string.IsNullOrEmpty(part)));
    }

    public MoveOutcome Outcome { get; }
    public bool IsUndo { get; }
    public string Name { get; }
    public string From { get; }
    public string To { get; }
    public StatusLabel State { get; }
    public string? Problem { get; }
    public bool HasProblem => Problem is not null;
    public string? Detail { get; }
    public bool HasDetail => !string.IsNullOrEmpty(Detail);
    public string? Guidance { get; }
    public bool HasGuidance => !string.IsNullOrEmpty(Guidance);
    public string? NotRecordedNote { get; }
    public bool HasNotRecordedNote => NotRecordedNote is not null;
    public string AccessibleText { get; }

    /// <summary>
    /// Returns the accessible text, so anything that shows the row as plain text shows the whole
    /// line.
    /// </summary>
    public override string ToString() => AccessibleText;

    /// <summary>
    /// Turns an empty explanation into null so HasDetail hides it.
    /// </summary>
    private static string? NullIfEmpty(string text) => text.Length == 0 ? null : text;
}

/// <summary>A line of wording with the tone its role sets.</summary>
public sealed record StatusLabel(string Text, Tone Tone)
{
    /// <summary>
    /// Overrides the record's generated ToString, so a label shown as text displays just its
    /// wording.
    /// </summary>
    public override string ToString() => Text;
}
