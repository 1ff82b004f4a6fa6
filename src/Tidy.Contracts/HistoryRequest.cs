namespace Tidy.Contracts;

/// <summary>
/// Which operations a history read wants.
/// </summary>
public sealed record HistoryRequest
{
    /// <summary>One named operation; otherwise the most recent <see cref="Limit"/>.</summary>
    public string? OperationId { get; init; }

    /// <summary>Operations to return when no id is given – zero means the default.</summary>
    public int Limit { get; init; } = 50;

    /// <summary>
    /// Carry each operation's journal entries instead of only its summary line –
    /// the recovery story. The API serves one
    /// page of entries per operation; ask for one id to page through one operation.
    /// </summary>
    public bool IncludeEntries { get; init; }
}
