/*
 * Reads one operation's journal back: the header's intent, then every later line in order,
 * rebuilding one EntryState per planned move, the folders the run created and removed, and how the
 * run ended. Only lines that end in a newline are read; the bytes after the last newline are a
 * torn tail from a write cut short and are left out of ValidLength, so an append cuts them off. A
 * complete line that cannot be read, is out of sequence or does not fit the intent marks the log
 * damaged and ends the reading there. A journal with no complete header never recorded its intent,
 * so none of its moves can have run.
 */
using System.Text.Json;
using Tidy.Contracts;

namespace Tidy.Core.Journal;

/// <summary>What one operation's journal says, as far as it can be read.</summary>
internal sealed class OperationLog
{
    private readonly List<EntryState> _entries = [];
    private readonly Dictionary<string, EntryState> _byMoveId = new(StringComparer.Ordinal);
    private readonly List<CreatedFolder> _foldersCreated = [];
    private readonly List<string> _foldersRemoved = [];

    private OperationLog(string operationId)
    {
        OperationId = operationId;
    }

    internal string OperationId { get; }

    /// <summary>The header's plan, folder and time; null when no header was read.</summary>
    internal string? PlanId { get; private set; }
    internal RootFolder? Folder { get; private set; }
    internal DateTimeOffset? StartedUtc { get; private set; }

    /// <summary>The status and time of the last end record; null while the run has not ended.</summary>
    internal OperationStatus? Status { get; private set; }
    internal DateTimeOffset? EndedUtc { get; private set; }

    /// <summary>Why the log is damaged or unreadable, or else the end record's detail.</summary>
    internal string? Detail { get; private set; }

    /// <summary>One state per planned move, in the header's order.</summary>
    internal IReadOnlyList<EntryState> Entries => _entries;

    /// <summary>Category folders the run created, in order, with the id undo checks before removing one.</summary>
    internal IReadOnlyList<CreatedFolder> FoldersCreated => _foldersCreated;

    /// <summary>Names of the created folders that undo has removed.</summary>
    internal IReadOnlyList<string> FoldersRemoved => _foldersRemoved;

    /// <summary>Whether a writer still held the journal when it was read.</summary>
    internal bool InProgress { get; set; }

    /// <summary>The length of the journal up to the end of its last line that was read.</summary>
    internal long ValidLength { get; private set; }

    /// <summary>The sequence number the next record continues with.</summary>
    internal long NextSequence { get; private set; }

    internal bool IsDamaged { get; private set; }

    /// <summary>The journal holds no complete header, so the run stopped before any move; it is damaged too.</summary>
    internal bool IntentIncomplete { get; private set; }

    /// <summary>The run did not end, or a move or its undo has no recorded outcome.</summary>
    internal bool NeedsRecovery => !IsDamaged && (Status is null || _entries.Any(entry => entry.HasUnknownOutcome));

    internal static OperationLog Unreadable(string operationId, string detail) =>
        new(operationId) { IsDamaged = true, Detail = detail };

    internal static OperationLog Parse(string operationId, byte[] bytes)
    {
        var log = new OperationLog(operationId);
        var offset = 0;
        for (var line = 1; offset < bytes.Length; line++)
        {
            var end = Array.IndexOf(bytes, (byte)'\n', offset);
            if (end < 0)
            {
                // A line the writer never finished: tolerated, and left for an append to cut off.
                break;
            }

            if (log.Read(bytes.AsSpan(offset, end - offset)) is { } problem)
            {
                log.IsDamaged = true;
                log.Detail = $"Line {line} of the operation's journal {problem}";
                break;
            }

            offset = end + 1;
            log.ValidLength = offset;
        }

        if (log.PlanId is null && !log.IsDamaged)
        {
            log.IsDamaged = true;
            log.IntentIncomplete = true;
            log.Detail = "The operation stopped before its intent was recorded, so none of its moves ran.";
        }

        // A move or undo that started without a recorded outcome may or may not have happened.
        foreach (var entry in log._entries)
        {
            if (entry.Apply == MoveState.Started)
            {
                entry.Apply = MoveState.Interrupted;
            }
            if (entry.Undo == MoveState.Started)
            {
                entry.Undo = MoveState.Interrupted;
            }
        }

        return log;
    }

    /// <summary>Applies one line; returns what is wrong with it, or null.</summary>
    private string? Read(ReadOnlySpan<byte> line)
    {
        JournalRecord? record;
        try
        {
            record = JsonSerializer.Deserialize<JournalRecord>(line, JournalJson.Options);
        }
        catch (JsonException)
        {
            return "cannot be read.";
        }

        if (record is null || record.V != JournalRecord.FormatVersion)
        {
            return "is not in a format this version of Tidy reads.";
        }
        if (record.Seq != NextSequence)
        {
            return "is out of sequence, so records are missing.";
        }
        if ((PlanId is null) != (record.Type == RecordTypes.Operation))
        {
            return "does not fit the operation's intent recorded at its start.";
        }

        switch (record.Type)
        {
            case RecordTypes.Operation:
                if (record.PlanId is null || record.Folder is null || record.Moves is null)
                {
                    return "does not state the operation's intent in full.";
                }
                foreach (var move in record.Moves)
                {
                    var entry = new EntryState(move);
                    if (!_byMoveId.TryAdd(move.MoveId, entry))
                    {
                        return "lists a move twice.";
                    }
                    _entries.Add(entry);
                }
                PlanId = record.PlanId;
                Folder = record.Folder;
                StartedUtc = record.Utc;
                break;

            case RecordTypes.FolderCreated when record.FolderName is not null:
                _foldersCreated.Add(new CreatedFolder(record.FolderName, record.FolderId));
                break;

            case RecordTypes.FolderRemoved when record.FolderName is not null:
                _foldersRemoved.Add(record.FolderName);
                break;

            case RecordTypes.End when record.Status is not null:
                Status = record.Status;
                EndedUtc = record.Utc;
                Detail = record.Detail;
                break;

            case RecordTypes.MoveStarted or RecordTypes.MoveSucceeded or RecordTypes.MoveFailed or RecordTypes.MoveReconciled
                when record.MoveId is not null && _byMoveId.TryGetValue(record.MoveId, out var applied):
                applied.Apply = record.Type switch
                {
                    RecordTypes.MoveStarted => MoveState.Started,
                    RecordTypes.MoveSucceeded => MoveState.Succeeded,
                    RecordTypes.MoveFailed => record.State ?? MoveState.Failed,
                    _ => record.State ?? MoveState.Interrupted,
                };
                applied.Problem = record.Problem;
                applied.Detail = record.Detail;
                applied.FinalPath = record.FinalPath;
                break;

            case RecordTypes.UndoStarted or RecordTypes.UndoSucceeded or RecordTypes.UndoFailed or RecordTypes.UndoReconciled
                when record.MoveId is not null && _byMoveId.TryGetValue(record.MoveId, out var undone):
                undone.Undo = record.Type switch
                {
                    RecordTypes.UndoStarted => MoveState.Started,
                    RecordTypes.UndoSucceeded => MoveState.Succeeded,
                    RecordTypes.UndoFailed => record.State ?? MoveState.Failed,
                    _ => record.State ?? MoveState.Interrupted,
                };
                undone.UndoProblem = record.Problem;
                undone.UndoDetail = record.Detail;
                break;

            default:
                return "is a record Tidy does not know, or lacks what its kind needs.";
        }

        NextSequence++;
        return null;
    }
}

/// <summary>A category folder a run created, and the id it had then; null when the id could not be read.</summary>
internal sealed record CreatedFolder(string Name, string? FolderId);
