/*
 * Reports a recovery run: a run status, why it was refused when it was, and one record for each
 * interrupted move it settled, naming the operation, whether the move was an undo, and what was
 * found on disk.
 */
namespace Tidy.Contracts;

public sealed record RecoveryResult
{
    public required RunStatus Status { get; init; }
    public RejectionReason? Rejection { get; init; }
    public string? StatusDetail { get; init; }
    public IReadOnlyList<ReconciledMove> Reconciled { get; init; } = [];
}

/// <summary>One interrupted move and what recovery found it to be.</summary>
public sealed record ReconciledMove
{
    public required string OperationId { get; init; }
    public required string MoveId { get; init; }

    /// <summary>True when the interrupted move was an undo's move back.</summary>
    public bool IsUndo { get; init; }

    /// <summary>ReconciledMoved, ReconciledNotMoved or ReconciledMissing.</summary>
    public required MoveState State { get; init; }
    public string? Detail { get; init; }
}
