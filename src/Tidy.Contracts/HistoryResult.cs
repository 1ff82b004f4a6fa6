/*
 * Carries journalled operations, newest first, plus a journal status on which the meaning of
 * JournalPath depends.
 */
namespace Tidy.Contracts;

/// <summary>
/// Journalled operations, newest first.
/// </summary>
public sealed record HistoryResult
{
    public required JournalStatus Status { get; init; }
    public string? StatusDetail { get; init; }

    /// <summary>The journal read – only meaningful when Status could be read.</summary>
    public string? JournalPath { get; init; }

    /// <summary>
    /// Starts empty, not null, when left unset.
    /// </summary>
    public IReadOnlyList<OperationRecord> Operations { get; init; } = [];
}
