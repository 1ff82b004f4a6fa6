/*
 * Defines the request that asks for an earlier operation to be reversed, chosen by operation id
 * and optionally by move ids, and the result that reports a run status, per-move outcomes and
 * removed folders; MoveIds is empty when the caller does not set it.
 */
using System.Collections.Generic;

namespace Tidy.Contracts;

/// <summary>Ask the agent to restore a previous operation.</summary>
public sealed record UndoRequest(string OperationId)
{
    /// <summary>Restore only these moves. Empty means every move the operation
    /// applied.</summary>
    public IReadOnlyList<string> MoveIds { get; init; } = System.Array.Empty<string>();
}

/// <summary>
/// The agent's answer to an undo: coded, per-move, like the apply. A move whose
/// file has changed since it was applied is reported as such and left exactly
/// where it is.
/// </summary>
public sealed record UndoResult
{
    /// <summary>Terminal status for the undo run.</summary>
    public required RunStatus Status { get; init; }
    public RejectionReason? Rejection { get; init; }

    /// <summary>Message for the app when <see cref="Status"/> is not a clean
    /// finish.</summary>
    public string? StatusDetail { get; init; }

    /// <summary>
    /// Required here, as in UndoRequest, so every result names the operation it concerns.
    /// </summary>
    public required string OperationId { get; init; }

    public required System.DateTimeOffset StartedUtc { get; init; }
    /// <summary>
    /// The end of the run is not stored; StartedUtc plus Duration gives when it finished.
    /// </summary>
    public required System.TimeSpan Duration { get; init; }

    /// <summary>Per-move outcomes of the undo.</summary>
    public IReadOnlyList<MoveOutcome> Outcomes { get; init; } = System.Array.Empty<MoveOutcome>();

    /// <summary>Asset subfolders undo removed once they came back empty.</summary>
    public IReadOnlyList<string> FoldersRemoved { get; init; } = System.Array.Empty<string>();
}
