/*
 * Holds one planned move of a scanned file into a category folder, with its destination folder,
 * name and path, a reason, a readiness value and any concerns.
 */
namespace Tidy.Contracts;

public sealed record PlannedMove
{
    public required string MoveId { get; init; }
    public required FileRecord Source { get; init; }
    public required FileCategory Category { get; init; }
    public required string DestinationFolder { get; init; }
    public required string DestinationName { get; init; }
    public required string DestinationPath { get; init; }
    public required string Reason { get; init; }
    public required MoveReadiness Readiness { get; init; }
    /// <summary>
    /// Defaults to an empty list, so a move with no concerns never holds null here.
    /// </summary>
    public IReadOnlyList<PlanConcern> Concerns { get; init; } = [];
}

public sealed record PlanConcern(ConcernCode Code, bool Blocking, string Detail);
