/*
 * Holds the journal of one tidy run as immutable records: an operation header with counts and
 * created folders, and one entry per file move that carries both the apply outcome and any later
 * undo outcome. Members marked required must be set in the object initializer, and the list
 * properties start as empty arrays rather than null.
 */
using System;
using System.Collections.Generic;

namespace Tidy.Contracts;

/// <summary>
/// A journal: every applied move, what state it ended in, and what undo did,
/// plus the full tally of a run. Both sides use this.
/// </summary>
public sealed record OperationRecord
{
    /// <summary>
    /// Record equality compares the lists below by reference, so two journals with the same entries
    /// in different list instances are not equal.
    /// </summary>
    public required string OperationId { get; init; }
    public required string PlanId { get; init; }
    public required string FolderPath { get; init; }

    public required DateTimeOffset StartedUtc { get; init; }
    /// <summary>
    /// Nullable, unlike the required StartedUtc, so a record can be built without an end time.
    /// </summary>
    public DateTimeOffset? EndedUtc { get; init; }

    public required OperationStatus Status { get; init; }
    public required UndoState Undo { get; init; }
    public string? Detail { get; init; }

    /// <summary>The run tally: how many moves were selected, already in place,
    /// not made and interrupted.</summary>
    public int MovesSelected { get; init; }
    public int MovesInPlace { get; init; }
    public int MovesNotMade { get; init; }
    public int MovesInterrupted { get; init; }

    /// <summary>Moves reversed by undo.</summary>
    public int MovesUndone { get; init; }

    /// <summary>Asset subfolders the apply created — the directories undo may
    /// remove once empty.</summary>
    public IReadOnlyList<string> FoldersCreated { get; init; } = System.Array.Empty<string>();

    /// <summary>
    /// The counts above are plain settable integers, not derived from these entries, so whoever
    /// builds the record must keep them consistent.
    /// </summary>
    public IReadOnlyList<JournalEntry> Entries { get; init; } = System.Array.Empty<JournalEntry>();
}

/// <summary>
/// One file move as the journal records it: where it was, where it went, the
/// identity it was verified against, how it ended, and what undo did with it
/// afterwards. A journal read back later says what the apply did *and* what
/// undo did with it.
/// </summary>
public sealed record JournalEntry
{
    public required string MoveId { get; init; }
    public required string SourcePath { get; init; }
    public required string DestinationPath { get; init; }

    /// <summary>What the file was verified to be before it moved.</summary>
    public required FileIdentity Identity { get; init; }

    public required MoveState State { get; init; }
    public TidyProblem? Problem { get; init; }

    /// <summary>Human-readable detail, mainly for failure states.</summary>
    public string? Detail { get; init; }

    /// <summary>What undo decided about this move. Null until undo has visited
    /// it.</summary>
    public MoveState? UndoState { get; init; }

    /// <summary>The coded problem behind an interrupted undo.</summary>
    public TidyProblem? UndoProblem { get; init; }

    /// <summary>
    /// Pairs with UndoProblem the way Detail pairs with Problem, so each entry keeps separate apply
    /// and undo outcomes side by side.
    /// </summary>
    public string? UndoDetail { get; init; }
}
