namespace Tidy.Contracts;

/// <summary>
/// What a batch apply concluded.
/// </summary>
public sealed record ApplyResult
{
    /// <summary>
    /// <see cref="RunStatus.Applied"/> or <see cref="RunStatus.Rejected"/> only – a
    /// batch over known input always reaches a meaning. How many moves succeeded
    /// is a count, not a status.
    /// </summary>
    public required RunStatus Status { get; init; }

    /// <summary>Why the batch was refused, when it was.</summary>
    public RejectionReason? Rejection { get; init; }

    /// <summary>Human-readable detail for <see cref="Status"/>.</summary>
    public string? StatusDetail { get; init; }

    /// <summary>The plan the caller presented.</summary>
    public required string PlanId { get; init; }

    /// <summary>
    /// The journal operation recorded for the run – absent only when the run could
    /// not record at all, which the journal status and the record problem say.
    /// </summary>
    public string? OperationId { get; init; }

    /// <summary>When the engine started; the start of this run's journal records.</summary>
    public required DateTimeOffset StartedUtc { get; init; }

    /// <summary>
    /// Monotonic duration of the whole run – stable for one run, unlike the
    /// timestamps re-rendering the same journal records produces.
    /// </summary>
    public required TimeSpan Duration { get; init; }

    /// <summary>One entry per move the plan contained.</summary>
    public IReadOnlyList<MoveOutcome> Outcomes { get; init; } = [];
}
