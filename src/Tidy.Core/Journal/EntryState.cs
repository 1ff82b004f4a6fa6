/*
 * Holds the state rebuilt from a journal for one planned move: what applying it recorded, and the
 * latest undo outcome with its problem and detail. The derived flags combine the two outcomes.
 * Succeeded or ReconciledMoved counts as success in either direction, so a file is in place only when
 * applied and not undone. Interrupted on either side marks the on-disk result as unknown.
 */
using Tidy.Contracts;

namespace Tidy.Core.Journal;

/// <summary>
/// The state recorded in a journal for one planned move: the outcome of the move
/// itself and of any undo of it.
/// </summary>
internal sealed class EntryState
{
    /// <summary>
    /// Initializes a new instance of the <see cref="EntryState"/> class.
    /// </summary>
    /// <param name="move">The planned move this state is recorded for.</param>
    public EntryState(JournalMove move)
    {
        // The move is fixed at construction. Every other property starts unset, with Apply at its
        // default value, until records fill it in.
        Move = move;
    }

    /// <summary>Gets the planned move this state is recorded for.</summary>
    internal JournalMove Move { get; }

    /// <summary>Gets or sets the outcome recorded for the move itself.</summary>
    internal MoveState Apply { get; set; }

    /// <summary>Gets or sets the problem recorded for a move that is no longer safe to proceed with.</summary>
    internal TidyProblem? Problem { get; set; }

    /// <summary>Gets or sets the detail committed for the move, when the outcome carries one.</summary>
    internal string? Detail { get; set; }

    /// <summary>Gets or sets where the file is recorded to end up, once it has.</summary>
    internal string? FinalPath { get; set; }

    /// <summary>Gets or sets the most recent outcome of undoing the move, once one is committed.</summary>
    internal MoveState? Undo { get; set; }

    /// <summary>Gets or sets the problem recorded for an undo that could not be completed.</summary>
    internal TidyProblem? UndoProblem { get; set; }

    /// <summary>Gets or sets the detail committed for the undo, when its outcome carries one.</summary>
    internal string? UndoDetail { get; set; }

    /// <summary>
    /// Gets a value indicating whether the file was recorded to have reached its destination at some point.
    /// </summary>
    internal bool WasMoved => Apply is MoveState.Succeeded or MoveState.ReconciledMoved;

    /// <summary>
    /// Gets a value indicating whether the file is recorded to have been put back afterwards.
    /// </summary>
    internal bool IsUndone => Undo is MoveState.Succeeded or MoveState.ReconciledMoved;

    /// <summary>
    /// Gets a value indicating whether the file is recorded to still be at its destination, un-undone.
    /// </summary>
    internal bool IsInPlace => WasMoved && !IsUndone;

    /// <summary>
    /// Gets a value indicating whether the record holds a result whose on-disk outcome is unknown.
    /// </summary>
    internal bool HasUnknownOutcome => Apply == MoveState.Interrupted || Undo == MoveState.Interrupted;
}
