/*
 * Carries a plan request with its options, the plan the engine made from one scan, and the plan's
 * outcome: a folder status with optional detail and, when the folder could be used, the plan. A
 * plan names the folder it was made for, the options it used, the category folders its moves go
 * to, the moves and the entries left where they are; PlanId is the digest of all of these.
 */
namespace Tidy.Contracts;

public sealed record PlanRequest(string FolderPath)
{
    public TidyOptions Options { get; init; } = new();
}

public sealed record PlanResult
{
    public required string RequestedPath { get; init; }
    public required FolderStatus Status { get; init; }
    public string? StatusDetail { get; init; }

    /// <summary>Null when the folder could not be planned.</summary>
    public TidyPlan? Plan { get; init; }
}

public sealed record TidyPlan
{
    public required int ContractVersion { get; init; }
    public required string PlanId { get; init; }
    public required DateTimeOffset CreatedUtc { get; init; }
    public required RootFolder Root { get; init; }
    public required TidyOptions Options { get; init; }
    public IReadOnlyList<PlannedFolder> Folders { get; init; } = [];
    public IReadOnlyList<PlannedMove> Moves { get; init; } = [];
    public IReadOnlyList<FileRecord> Skipped { get; init; } = [];
}

/// <summary>A category folder that the plan's moves go to.</summary>
public sealed record PlannedFolder
{
    public required FileCategory Category { get; init; }
    public required string Name { get; init; }
    public required string Path { get; init; }
    public required bool Exists { get; init; }

    /// <summary>Why the folder cannot take moves; null when it can.</summary>
    public PlanConcern? Problem { get; init; }
}
