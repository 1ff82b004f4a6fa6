/*
 * Appends the records of one operation to its journal file, one JSON line each. Write numbers and
 * timestamps the record, serializes it with the journal's settings and flushes the line to disk
 * before returning, so a record that Write returned is committed. A line that fails part-way can
 * leave a torn tail, so after a failure the writer refuses further records; a later Append cuts
 * the tail off before writing again.
 */
using System.Text.Json;

namespace Tidy.Core.Journal;

/// <summary>Writes the committed lines of one operation's journal.</summary>
internal sealed class OperationWriter : IDisposable
{
    private readonly FileStream _stream;
    private readonly TimeProvider _time;
    private readonly Action<JournalRecord>? _beforeWrite;
    private long _nextSequence;
    private bool _failed;

    /// <summary>Takes ownership of the stream, positioned where the next line goes.</summary>
    internal OperationWriter(FileStream stream, long nextSequence, TimeProvider time, Action<JournalRecord>? beforeWrite)
    {
        _stream = stream;
        _nextSequence = nextSequence;
        _time = time;
        _beforeWrite = beforeWrite;
    }

    /// <summary>The full path of the journal file.</summary>
    internal string Path => _stream.Name;

    /// <summary>
    /// Commits one record as the next line and returns it as written, with its sequence number and
    /// time set. Throws <see cref="JournalWriteException"/> when the line cannot be made durable.
    /// </summary>
    internal JournalRecord Write(JournalRecord record)
    {
        if (_failed)
        {
            throw new JournalWriteException("The journal " + Path + " could not be written earlier, so nothing more is recorded in it.");
        }

        var line = record with { Seq = _nextSequence, Utc = _time.GetUtcNow() };
        try
        {
            _beforeWrite?.Invoke(line);
            var bytes = JsonSerializer.SerializeToUtf8Bytes(line, JournalJson.Options);
            // One write for the line and its newline, so a line without its newline is a torn tail.
            _stream.Write([.. bytes, (byte)'\n']);
            _stream.Flush(flushToDisk: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _failed = true;
            throw new JournalWriteException("The journal " + Path + " cannot be written: " + ex.Message, ex);
        }

        _nextSequence++;
        return line;
    }

    public void Dispose() => _stream.Dispose();
}
