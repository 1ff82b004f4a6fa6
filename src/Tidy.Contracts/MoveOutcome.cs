/*
 * Reports what happened to one move of a plan: its id, its source and target paths, the state it
 * ended in, and why it fell short of success. An ApplyResult carries one such record for every
 * move the plan contained, including moves the batch refused.
 */
namespace Tidy.Contracts;

/// <summary>
/// What the engine did, observed or refused, about one move.
/// </summary>
public sealed record MoveOutcome
{
    /// <summary>
    /// The same kind of id a client may list in ApplyRequest.MoveIds to select moves.
    /// </summary>
    public required string MoveId { get; init; }
    public required string FromPath { get; init; }
    public required string ToPath { get; init; }
    public required MoveState State { get; init; }

    /// <summary>Why a move is not <see cref="MoveState.Succeeded"/> – null only then.</summary>
    public TidyProblem? Problem { get; init; }

    /// <summary>Detail for <see cref="Problem"/>.</summary>
    public string? Detail { get; init; }

    /// <summary>
    /// Whether the move went through the journal. Always true for a move the engine
    /// attempted; false only when the journal refused a record up front – then the
    /// move was refused before it started, so a later run can take it.
    /// </summary>
    public bool Recorded { get; init; } = true;
}
