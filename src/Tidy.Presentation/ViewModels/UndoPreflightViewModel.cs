/*
 * Builds the undo preview for one journaled operation. Create walks the entries once, sorts each
 * into unsettled, never moved, already back or candidate, and probes disk presence only for
 * candidates. The counts and rows then go to the private constructor, which derives every title,
 * button label and summary in one place, so each preview is an immutable snapshot.
 * OperationDetailViewModel also uses IsCandidate and IsUnsettled, so the detail's Undo button and
 * this preview agree on which moves count. CreateUnchecked builds the same preview without
 * touching the disk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tidy.Contracts;
using Tidy.Presentation.Formatting;
using Tidy.Presentation.Services;

namespace Tidy.Presentation.ViewModels;

/// <summary>What Undo would do, derived from the journal and the disk: the preview predicts the same rule the
/// write path rechecks, and names what is not part of it.</summary>
/// <remarks>
/// Both probes are run once, when the preview opens: disk results are advisory snapshots, never authority at
/// the moment of the move, and re-probing at Confirm would only repeat the question.
/// </remarks>
public sealed class UndoPreflightViewModel
{
    /// <summary>The honest limit of this preview, shown on every panel and in the announcement.</summary>
    public const string Caveat =
        "Tidy checks every file again just before moving it back, including whether it was changed, so it may " +
        "find conflicts that are not listed here. Undo is not guaranteed: Undo moves a file back only if it is " +
        "still the same, unchanged file and its original name is free. Anything else is a conflict: Tidy " +
        "leaves that file exactly where it is and says why.";

    private UndoPreflightViewModel(
        string operationId,
        IReadOnlyList<string> moveIds,
        IReadOnlyList<PreflightRowViewModel> rows,
        int notMoved,
        int alreadyBack,
        int unknown,
        string folderName,
        ValueFormat format,
        string? note)
    {
        Note = note;
        var count = moveIds.Count;
        OperationId = operationId;
        MoveIds = moveIds;
        CandidateCount = count;
        Rows = rows;
        // Only rows marked IsConflict are counted; "may already be back" and "could not check"
        // rows are shown but not counted.
        ConflictCount = rows.Count(row => row.IsConflict);
        Title = count switch
        {
            0 => "Nothing can be moved back now",
            1 => "Move 1 file back?",
            _ => "Move " + format.Number(count) + " files back?",
        };
        ConfirmButtonText = count switch
        {
            0 => "Undo",
            1 => "Move 1 file back",
            _ => "Move " + format.Number(count) + " files back",
        };
        // With no candidates, the summary points to Check now, because interrupted moves stay
        // excluded until recovery settles them.
        Summary = count == 0
            ? "By the journal's record, no file of this operation is in its new place now. If some moves were interrupted, choose Check now first."
            : $"Tidy will move {format.Count(count, "file", "files")} back to where {(count == 1 ? "it was" : "they were")} in {folderName}, based on its journal. No other file is moved.";

        var excluded = new List<string>();

        if (notMoved > 0)
        {
            excluded.Add(format.Count(notMoved, "file was", "files were") + " never moved");
        }

        if (alreadyBack > 0)
        {
            excluded.Add(format.Count(alreadyBack, "file is", "files are") + " already back");
        }

        if (unknown > 0)
        {
            excluded.Add(format.Count(unknown, "file has", "files have") + " an outcome Tidy settles first");
        }

        // Example: 2 never moved and 1 unsettled give "Not part of this undo: " followed by the
        // two phrases joined by "; " and a closing period, each worded by format.Count.
        NotIncludedText = excluded.Count == 0 ? null : "Not part of this undo: " + string.Join("; ", excluded) + ".";
        // Arms are tried in order. No candidates gives an empty line. Candidates with no rows
        // means every probe found the file in place and its original name free. Rows without
        // conflicts means only advisory rows exist. Otherwise the count introduces the list of
        // conflict rows.
        ConflictSummary = ConflictCount switch
        {
            0 when count == 0 => string.Empty,
            0 when rows.Count == 0 => "Tidy sees nothing in the way right now.",
            0 => "Tidy could not check everything in advance.",
            1 => "1 file already looks like a conflict. It will be left exactly where it is unless you resolve it first:",
            var conflicts => format.Number(conflicts) + " files already look like conflicts. They will be left exactly where they are unless you resolve them first:",
        };
    }

    /// <summary>The journaled operation id.</summary>
    public string OperationId { get; }

    /// <summary>The moves this undo would ask for; empty when nothing can be moved.</summary>
    public IReadOnlyList<string> MoveIds { get; }

    public int CandidateCount { get; }

    public bool CanConfirm => CandidateCount > 0;

    /// <summary>How many rows already look like conflicts.</summary>
    public int ConflictCount { get; }

    public string Title { get; }

    public string Summary { get; }

    public string ConfirmButtonText { get; }

    /// <summary>What this preview names but excludes — an interrupted move is recovery's question, not a
    /// guess this preview is allowed to make. Null when nothing is excluded.</summary>
    public string? NotIncludedText { get; }

    /// <summary>An optional note shown with the preview; null when there is none.</summary>
    public string? Note { get; }

    public string ConflictSummary { get; }

    public IReadOnlyList<PreflightRowViewModel> Rows { get; }

    public bool HasRows => Rows.Count > 0;

    public static UndoPreflightViewModel Create(
        OperationRecord record,
        IPathProbe probe,
        ValueFormat format) => Create(record, probe, format, null);

    private static UndoPreflightViewModel Create(
        OperationRecord record,
        IPathProbe probe,
        ValueFormat format,
        string? note)
    {
        ArgumentNullException.ThrowIfNull(record);
        ArgumentNullException.ThrowIfNull(probe);
        ArgumentNullException.ThrowIfNull(format);

        // Each entry lands in exactly one bucket, and the order of the checks below decides which.
        var candidates = new List<string>();
        var notMoved = 0;
        var alreadyBack = 0;
        var unknown = 0;
        var rows = new List<PreflightRowViewModel>();

        foreach (var entry in record.Entries)
        {
            // Checked first, so an interrupted move or an interrupted undo is never counted as
            // never moved, already back or a candidate.
            if (IsUnsettled(entry))
            {
                // "settle interrupted entries before relying on a preview": Tidy does not
                // guess the outcome of a move it never recorded, and does not invent a recovery action here.
                unknown++;
                continue;
            }

            // Any settled state other than Succeeded or ReconciledMoved means the file was never
            // put in a new place.
            if (entry.State is not (MoveState.Succeeded or MoveState.ReconciledMoved))
            {
                notMoved++;
                continue;
            }

            // An entry that reaches here was moved, so failing IsCandidate means a recorded undo
            // has already moved it back.
            if (!IsCandidate(entry))
            {
                alreadyBack++;
                continue;
            }

            // The id is added before probing, so a candidate stays in the undo even when a probe
            // shows a conflict; conflicts are reported, not removed.
            candidates.Add(entry.MoveId);
            var destination = probe.Probe(entry.DestinationPath);
            var source = probe.Probe(entry.SourcePath);
            var name = DisplayText.Reveal(PathText.LastSegment(entry.SourcePath), DisplayText.NameMaximumLength);
            var where = DisplayText.Reveal(
                PathText.RelativeTo(entry.DestinationPath, record.FolderPath), DisplayText.DefaultMaximumLength);

            // The destination is gone but the original name is occupied, which may mean the file
            // is already back, so this row is advisory rather than a conflict.
            if (destination == PathPresence.Absent && source == PathPresence.Present)
            {
                rows.Add(new PreflightRowViewModel(
                    name,
                    new StatusLabel("May already be back", Tone.Info),
                    $"The file is no longer at {where}, and something named {name} is back in the folder. If it is the same file, Tidy records it as already back; if not, it is a conflict.",
                    IsConflict: false));
            }
            else if (destination == PathPresence.Absent)
            {
                // Reached when the destination is absent and the source is absent or unknown.
                rows.Add(new PreflightRowViewModel(
                    name,
                    new StatusLabel("Not where Tidy put it", Tone.Warning),
                    $"Nothing is at {where} any more: the file was moved, renamed or deleted, so Tidy cannot move it back.",
                    IsConflict: true));
            }
            else if (source == PathPresence.Present)
            {
                // Reached when the destination is present or unknown and the original name is
                // taken.
                rows.Add(new PreflightRowViewModel(
                    name,
                    new StatusLabel("Original name taken", Tone.Warning),
                    $"Something named {name} is in the folder now. Tidy never overwrites anything, so this file stays at {where} unless you rename or move that item first.",
                    IsConflict: true));
            }
            else if (destination == PathPresence.Unknown || source == PathPresence.Unknown)
            {
                // Reached when no earlier branch applied but a probe returned Unknown. A candidate
                // whose destination is Present and whose source is Absent gets no row, because
                // nothing is in the way.
                rows.Add(new PreflightRowViewModel(
                    name,
                    new StatusLabel("Could not check", Tone.Neutral),
                    "Windows did not let Tidy look at this file in advance. Tidy checks it when it moves it back.",
                    IsConflict: false));
            }
        }

        var folderName = DisplayText.Reveal(PathText.LastSegment(record.FolderPath), DisplayText.NameMaximumLength);
        return new UndoPreflightViewModel(
            record.OperationId, candidates, rows, notMoved, alreadyBack, unknown, folderName, format, note);
    }

    /// <summary>Whether undoing this move would run: it is settled, it was moved, and no later undo has moved
    /// it back yet.</summary>
    internal static bool IsCandidate(JournalEntry entry) =>
        !IsUnsettled(entry)
        && entry.State is MoveState.Succeeded or MoveState.ReconciledMoved
        && entry.UndoState is not (MoveState.Succeeded or MoveState.ReconciledMoved);

    /// <summary>An interrupted recorded outcome, of the move or of its undo: Tidy could not name what happened.
    /// This is the recovery question, not an undoable one.</summary>
    internal static bool IsUnsettled(JournalEntry entry) =>
        entry.State is MoveState.Interrupted
        || entry.UndoState is MoveState.Interrupted;

    /// <summary>
    /// Every path reads as Unknown here, so each candidate gets a "Could not check" row and
    /// ConflictCount is zero. With 3 candidates, the preview lists 3 such rows and says Tidy could
    /// not check everything in advance.
    /// </summary>
    public static UndoPreflightViewModel CreateUnchecked(
        OperationRecord record, ValueFormat format, string? note = null) =>
        Create(record, new UncheckedProbe(), format, note);

    /// <summary>No access is asked for the record itself; Unknown is never reported as Absent.</summary>
    private sealed class UncheckedProbe : IPathProbe
    {
        /// <summary>
        /// Because both probes always return Unknown, neither the conflict branches nor the "may
        /// already be back" branch in Create can run.
        /// </summary>
        public PathPresence Probe(string path) => PathPresence.Unknown;
    }
}
