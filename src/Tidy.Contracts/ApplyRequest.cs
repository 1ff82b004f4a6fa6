namespace Tidy.Contracts;

/// <summary>
/// What a client asks the engine to do with a previously returned plan.
/// </summary>
public sealed record ApplyRequest(TidyPlan Plan, string ApprovedPlanId)
{
    /// <summary>
    /// Restrict execution to these move ids – every move when <see langword="null"/>.
    /// Some move kinds are indivisible, so an id that would split one is refused.
    /// A selection cannot bring a conflicting move along – the batch refuses instead.
    /// </summary>
    public IReadOnlyList<string>? MoveIds { get; init; }

    /// <summary>
    /// Abort after the first move that fails, leaving the rest non-terminal for a
    /// later apply. Already executed moves are never undone.
    /// </summary>
    public bool StopOnFirstProblem { get; init; }
}
