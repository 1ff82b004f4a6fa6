/*
 * Turns a journal OperationRecord into display text for a history list row and for the opened
 * detail view, and turns each JournalEntry into a detail row. All text is computed once in the
 * constructors, so these objects are snapshots and must be rebuilt when the record changes. The
 * list row reuses the detail class's Counts, so both show the same tally. The detail decides
 * whether to offer Undo by asking UndoPreflightViewModel which entries are candidates or
 * unsettled, so the button and the preview apply the same rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tidy.Contracts;
using Tidy.Presentation.Formatting;

namespace Tidy.Presentation.ViewModels;

/// <summary>One history list row, showing a fixed byte-count window of every path: the
/// list is a window into the journal, not a precomputed copy of it.</summary>
public sealed class OperationViewModel
{
    internal OperationViewModel(OperationRecord record, ValueFormat format)
    {
        Record = record;
        StartedText = format.ShortTimestamp(record.StartedUtc);
        FolderPath = DisplayText.Reveal(record.FolderPath, DisplayText.DefaultMaximumLength);
        FolderName = DisplayText.Reveal(PathText.LastSegment(record.FolderPath), DisplayText.NameMaximumLength);
        Status = Wording.OperationLabel(record.Status);
        Undo = Wording.UndoLabel(record.Undo);
        CountsText = OperationDetailViewModel.Counts(record, format);
        // The row is flagged when either the organise run or its later undo ended interrupted;
        // either one makes recovery the next step.
        NeedsRecovery = record.Status == OperationStatus.Interrupted || record.Undo == UndoState.Interrupted;
        // Joins the shown fields into one sentence, which ToString returns, so text-only consumers
        // get the whole row.
        AccessibleText = $"{StartedText}, {FolderName}. {Status.Text}. {Undo.Text}. {CountsText}.";
    }

    public OperationRecord Record { get; }

    public string OperationId => Record.OperationId;

    public string StartedText { get; }

    public string FolderPath { get; }

    public string FolderName { get; }

    public StatusLabel Status { get; }

    public StatusLabel Undo { get; }

    public string CountsText { get; }

    public bool NeedsRecovery { get; }

    public string AccessibleText { get; }

    public override string ToString() => AccessibleText;
}

/// <summary>One operation reopened from its journal: status headline, counts,
/// folders, the per-entry movements, and — on its own question — a later undo.</summary>
public sealed class OperationDetailViewModel
{
    internal OperationDetailViewModel(OperationRecord record, ValueFormat format)
    {
        Record = record;
        Status = Wording.OperationLabel(record.Status);
        Undo = Wording.UndoLabel(record.Undo);
        FolderPath = DisplayText.Reveal(record.FolderPath, DisplayText.DefaultMaximumLength);
        FolderName = DisplayText.Reveal(PathText.LastSegment(record.FolderPath), DisplayText.NameMaximumLength);
        StartedText = format.Timestamp(record.StartedUtc);
        // A missing end time shows as words rather than as an empty field.
        EndedText = record.EndedUtc is { } ended ? format.Timestamp(ended) : "Not recorded";
        CountsText = Counts(record, format);
        var engineDetail = DisplayText.Reveal(record.Detail, DisplayText.DefaultMaximumLength);
        Explanation = Wording.OperationExplanation(record.Status);
        // Empty engine detail becomes null, so HasEngineDetail hides the line instead of showing a
        // blank one.
        EngineDetail = string.IsNullOrEmpty(engineDetail) ? null : engineDetail;
        FoldersCreatedText = record.FoldersCreated.Count == 0
            ? "None"
            : string.Join(", ", record.FoldersCreated.Select(
                name => DisplayText.Reveal(name, DisplayText.NameMaximumLength)));
        // Each entry row resolves its paths against the operation's folder, so From and To are
        // shown relative to it.
        var entries = new List<JournalEntryRowViewModel>();
        entries.AddRange(record.Entries.Select(entry => new JournalEntryRowViewModel(entry, record.FolderPath)));
        Entries = entries.AsReadOnly();
        NeedsRecovery = record.Status == OperationStatus.Interrupted || record.Undo == UndoState.Interrupted;
        // Zero entries while moves were selected means the journal's moves were not read; zero
        // entries with zero selected is a genuinely empty run and counts as known.
        EntriesKnown = record.Entries.Count > 0 || record.MovesSelected == 0;
        // Undo is offered only when the run is neither running nor damaged, its moves were read,
        // at least one file is counted in place, and at least one entry passes the candidate test
        // the preview uses. The count alone is not enough.
        CanUndo = record.Status is not (OperationStatus.InProgress or OperationStatus.Damaged)
            && EntriesKnown
            && record.MovesInPlace > 0
            && record.Entries.Any(UndoPreflightViewModel.IsCandidate);

        // Arms are tried from top to bottom, so status problems come before unreadable entries,
        // and those come before undo history. For example, an InProgress record with unread entries
        // gets the InProgress message. The last arm covers every remaining case, such as no file
        // counted in place or no entry left as a candidate.
        UndoUnavailableReason = CanUndo
            ? null
            : record.Status switch
            {
                OperationStatus.InProgress =>
                    "A Tidy run is working on this operation right now. Refresh when it has finished.",
                OperationStatus.Damaged => "This operation's journal is damaged, so Tidy cannot undo it.",
                _ when !EntriesKnown =>
                    "Tidy could not read this operation's moves, so it cannot show what undoing it would do. Refresh to try again.",
                _ when record.Undo == UndoState.Undone => "Every file this operation moved has already been moved back.",
                _ when record.Undo == UndoState.NothingToUndo => "This operation moved no files, so there is nothing to undo.",
                _ when record.MovesInterrupted > 0
                    || record.Undo == UndoState.Interrupted
                    || record.Entries.Any(UndoPreflightViewModel.IsUnsettled) =>
                    "Some of this operation's moves were interrupted and have not been checked yet. Choose Check now: Tidy finds out where those files are, then shows what can be moved back.",
                _ => "By the journal's record, no file of this operation is still in its new place.",
            };
        // Zero in place keeps a neutral label and one uses the singular; larger counts are passed
        // through format.Number.
        UndoButtonText = record.MovesInPlace switch
        {
            0 => "Undo…",
            1 => "Move 1 file back…",
            var count => $"Move {format.Number(count)} files back…",
        };
        Announcement = $"{FolderName}, {format.ShortTimestamp(record.StartedUtc)}: {Status.Text}, {Undo.Text}.";
    }

    public OperationRecord Record { get; }

    public string OperationId => Record.OperationId;

    public string PlanId => Record.PlanId;

    public StatusLabel Status { get; }

    public StatusLabel Undo { get; }

    public string FolderPath { get; }

    public string FolderName { get; }

    public string StartedText { get; }

    public string EndedText { get; }

    public string CountsText { get; }

    public string Explanation { get; }

    public string? EngineDetail { get; }

    public bool HasEngineDetail => EngineDetail is not null;

    public string FoldersCreatedText { get; }

    public IReadOnlyList<JournalEntryRowViewModel> Entries { get; }

    public bool NeedsRecovery { get; }

    public bool EntriesKnown { get; }

    public bool CanUndo { get; }

    /// <summary>Shown under a disabled Undo button, so it never looks broken.</summary>
    public string? UndoUnavailableReason { get; }

    public string UndoButtonText { get; }

    public string Announcement { get; }

    /// <summary>
    /// Planned and in-new-place always appear, and the other three parts appear only when non-zero.
    /// With 5 selected, 3 in place and 2 not made, the parts are 5 planned, 3 in new place and 2
    /// not moved, joined by a spaced middle dot, with the numbers as format.Number renders them.
    /// </summary>
    internal static string Counts(OperationRecord record, ValueFormat format)
    {
        var parts = new List<string>
        {
            format.Number(record.MovesSelected) + " planned",
            format.Number(record.MovesInPlace) + " in new place",
        };

        if (record.MovesNotMade > 0)
        {
            parts.Add(format.Number(record.MovesNotMade) + " not moved");
        }

        if (record.MovesUndone > 0)
        {
            parts.Add(format.Number(record.MovesUndone) + " moved back");
        }

        if (record.MovesInterrupted > 0)
        {
            parts.Add(format.Number(record.MovesInterrupted) + " not checked yet");
        }

        return string.Join(" · ", parts);
    }
}

/// <summary>One row of an operation's ordered journal.</summary>
public sealed class JournalEntryRowViewModel
{
    internal JournalEntryRowViewModel(JournalEntry entry, string rootPath)
    {
        Entry = entry;
        Name = DisplayText.Reveal(PathText.LastSegment(entry.SourcePath), DisplayText.NameMaximumLength);
        From = DisplayText.Reveal(PathText.RelativeTo(entry.SourcePath, rootPath), DisplayText.DefaultMaximumLength);
        To = DisplayText.Reveal(PathText.RelativeTo(entry.DestinationPath, rootPath), DisplayText.DefaultMaximumLength);
        State = Wording.MoveStateLabel(entry.State);
        Problem = entry.Problem is { } problem ? Wording.ProblemLabel(problem) : null;
        var detail = DisplayText.Reveal(entry.Detail, DisplayText.DefaultMaximumLength);
        // The journal's own detail wins. Without it, the state's general explanation is used, and
        // an empty explanation becomes null so that HasDetail stays false.
        Detail = string.IsNullOrEmpty(detail) ? NullIfEmpty(Wording.MoveStateExplanation(entry.State)) : detail;

        // All undo fields stay null for entries that no undo has touched, which is what HasUndo
        // tests.
        if (entry.UndoState is { } undoState)
        {
            UndoState = Wording.MoveStateLabel(undoState, undo: true);
            UndoProblem = entry.UndoProblem is { } undoProblem ? Wording.ProblemLabel(undoProblem) : null;
            var undoDetail = DisplayText.Reveal(entry.UndoDetail, DisplayText.DefaultMaximumLength);
            var undoCause = string.IsNullOrEmpty(undoDetail) ? NullIfEmpty(Wording.MoveStateExplanation(undoState, true)) : undoDetail;

            // The next step is its own line (the right answer to the result shown), and when it carries the
            // same reason as the conflict it would be said twice. Keep the guidance, and drop the cause when
            // the guidance already carries it.
            UndoGuidance = undoState == MoveState.Failed && entry.UndoProblem is { } conflict
                ? Wording.ProblemGuidance(conflict, true)
                : null;

            // Example: a conflict whose cause text already appears inside its guidance keeps only
            // the guidance, while a cause not contained in it stays as UndoDetail. The comparison
            // ignores case.
            UndoDetail = UndoGuidance is not null && undoCause is not null
                && UndoGuidance.Contains(undoCause, StringComparison.OrdinalIgnoreCase)
                    ? null
                    : undoCause;
        }

        // Builds " Undo: <state>." with the problem in parentheses when there is one, or an empty
        // string when no undo is recorded.
        var undoText = UndoState is null
            ? string.Empty
            : " Undo: " + UndoState.Text + (UndoProblem is null ? string.Empty : " (" + UndoProblem + ")") + ".";
        // Optional parts go through Sentence, which adds a leading space only for non-empty text,
        // so missing details leave no extra spaces.
        AccessibleText = $"{Name}: {State.Text}{(Problem is null ? string.Empty : " (" + Problem + ")")}. From {From} to {To}.{Sentence(Detail)}{undoText}{Sentence(UndoDetail)}{Sentence(UndoGuidance)}";
    }

    public JournalEntry Entry { get; }

    public string Name { get; }

    public string From { get; }

    public string To { get; }

    public StatusLabel State { get; }

    public string? Problem { get; }

    public bool HasProblem => Problem is not null;

    /// <summary>What an outcome without a named problem still means: "deliberately left in
    /// place" must never read as "moved".</summary>
    public string? Detail { get; }

    public bool HasDetail => !string.IsNullOrEmpty(Detail);

    /// <summary>This move's own result when a later undo has been recorded; null until then.</summary>
    public StatusLabel? UndoState { get; }

    public bool HasUndo => UndoState is not null;

    public string? UndoProblem { get; }

    public bool HasUndoProblem => UndoProblem is not null;

    /// <summary>Why an undo did something other than move the file back.</summary>
    public string? UndoDetail { get; }

    public bool HasUndoDetail => !string.IsNullOrEmpty(UndoDetail);

    /// <summary>What to do about a failed undo, shown as its own line because it is the part that matters.</summary>
    public string? UndoGuidance { get; }

    public bool HasUndoGuidance => !string.IsNullOrEmpty(UndoGuidance);

    public string AccessibleText { get; }

    public override string ToString() => AccessibleText;

    /// <summary>
    /// Turns the wording helpers' empty string into null, so the Has… flags treat it as absent.
    /// </summary>
    private static string? NullIfEmpty(string text) => text.Length == 0 ? null : text;

    private static string Sentence(string? text) => string.IsNullOrEmpty(text) ? string.Empty : " " + text;
}
