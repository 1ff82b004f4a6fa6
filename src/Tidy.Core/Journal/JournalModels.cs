/*
 * Defines the JSON shape of a journal line, the single set of serializer settings used to read and
 * write it, and the exception raised when a line cannot be written. JournalRecord is one flat
 * record for every line. Type tells what kind of line it is, and only the optional members that
 * kind needs are set, since null members are left out when writing. Moves can carry a list of
 * JournalMove entries, each holding the identity of its source file.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Tidy.Contracts;

namespace Tidy.Core.Journal;

/// <summary>Shared JSON settings for the journal records.</summary>
internal static class JournalJson
{
    /// <summary>
    /// Enums are written as camelCase strings, and integer enum values are refused when reading.
    /// Unknown members are skipped, required constructor parameters are enforced, and nesting
    /// deeper than 16 levels fails.
    /// </summary>
    internal static JsonSerializerOptions Options { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: false) },
        RespectRequiredConstructorParameters = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
        MaxDepth = 16,
    };
}

/// <summary>One journal line.</summary>
internal sealed record JournalRecord
{
    /// <summary>
    /// V takes this value unless a line sets another, so every newly written record states format
    /// 1.
    /// </summary>
    internal const int FormatVersion = 1;

    public int V { get; init; } = FormatVersion;
    public long Seq { get; init; }
    public DateTimeOffset Utc { get; init; }
    /// <summary>
    /// Type is required, so a line that lacks it fails to deserialize instead of yielding a record
    /// with no kind.
    /// </summary>
    public required string Type { get; init; }

    public string? OperationId { get; init; }
    public string? PlanId { get; init; }
    public RootFolder? Folder { get; init; }
    public IReadOnlyList<JournalMove>? Moves { get; init; }

    public string? MoveId { get; init; }
    public MoveState? State { get; init; }
    public TidyProblem? Problem { get; init; }
    public string? Detail { get; init; }
    public string? FinalPath { get; init; }

    public string? FolderName { get; init; }
    public string? FolderId { get; init; }

    public OperationStatus? Status { get; init; }
}

/// <summary>A move as recorded in the journal.</summary>
internal sealed record JournalMove
{
    /// <summary>
    /// Every member is required, so a move entry missing any of them fails to deserialize rather
    /// than coming back with nulls.
    /// </summary>
    public required string MoveId { get; init; }
    public required string SourceName { get; init; }
    public required string SourcePath { get; init; }
    public required string DestinationFolder { get; init; }
    public required string DestinationName { get; init; }
    public required string DestinationPath { get; init; }
    public required FileIdentity Identity { get; init; }
}

/// <summary>The journal could not be written.</summary>
internal sealed class JournalWriteException : Exception
{
    public JournalWriteException()
    {
    }

    public JournalWriteException(string message) : base(message)
    {
    }

    public JournalWriteException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
