/*
 * Keeps one append-only journal file per organize operation in a single directory, and reads that
 * history back. Each file is named from a UTC timestamp plus random hex, so ordinal name order
 * follows creation time. Create opens a brand-new file, commits the header record through an
 * OperationWriter and then prunes old history. Append reopens a file that Load has parsed, cuts it
 * back to its last valid length, and hands out a writer that continues the sequence. Load can read
 * a file while a writer still holds it. TryLock holds a separate lock file with no sharing, and
 * I/O failures are rethrown as journal exceptions that name the path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using Tidy.Contracts;

namespace Tidy.Core.Journal;

/// <summary>
/// The journal store: one append-only file per organization operation, and the
/// history that is read back from those files.
/// </summary>
public sealed partial class JournalStore
{
    /// <summary>The most finished operations Tidy keeps before deleting the oldest.</summary>
    public const int MaximumOperations = 100;

    /// <summary>
    /// One journal larger than this is treated as unusable rather than read into memory.
    /// </summary>
    public const long MaximumFileBytes = 64L * 1024 * 1024;

    /// <summary>
    /// The cross-process lock file, held open without sharing while the lock is taken.
    /// </summary>
    private const string LockFileName = "tidy.lock";

    /// <summary>The file extension that distinguishes a Tidy journal.</summary>
    private const string Extension = ".jsonl";

    /// <summary>Windows result code for a sharing violation.</summary>
    private const int SharingViolation = unchecked((int)0x80070020);

    /// <summary>Windows result code for a lock violation.</summary>
    private const int LockViolation = unchecked((int)0x80070021);

    /// <summary>The result code .NET gives elsewhere than Windows when the lock file is held (EWOULDBLOCK).</summary>
    private const int WouldBlock = 11;

    /// <summary>
    /// Prepares the journal folder before the first write.
    /// </summary>
    private readonly Action<string> _prepareDirectory;

    /// <summary>Gets the clock that times every operation.</summary>
    private readonly TimeProvider _time;

    /// <summary>The full path of an operation identifier.</summary>
    private string PathOf(string operationId) =>
        Path.Combine(DirectoryPath, operationId + Extension);

    /// <summary>
    /// Initializes a new instance of the <see cref="JournalStore"/> class.
    /// </summary>
    /// <param name="directoryPath">The directory that holds the journal files.</param>
    /// <param name="time">The clock used to time operations.</param>
    /// <param name="prepareDirectory">
    /// Prepares the directory before its first use; it may throw
    /// <see cref="IOException"/> or <see cref="UnauthorizedAccessException"/>.
    /// </param>
    public JournalStore(string directoryPath, TimeProvider? time = null, Action<string>? prepareDirectory = null)
    {
        // Rejects null, empty and whitespace-only paths here, so every later Path.Combine works on
        // a real directory.
        ArgumentNullException.ThrowIfNullOrWhiteSpace(directoryPath);

        DirectoryPath = directoryPath;
        _time = time ?? TimeProvider.System;
        // Directory.CreateDirectory does not fail when the directory already exists, so
        // EnsureDirectory can call this default before every lock or write.
        _prepareDirectory = prepareDirectory ?? (static path => Directory.CreateDirectory(path));
    }

    /// <summary>Gets the directory that holds the journal files.</summary>
    public string DirectoryPath { get; }

    /// <summary>
    /// Called before every write with the record about to be committed.
    /// </summary>
    internal Action<JournalRecord>? BeforeWrite { get; set; }

    /// <summary>The naming scheme of an operation identifier.</summary>
    [GeneratedRegex("^op-[0-9]{8}T[0-9]{6}Z-[0-9a-f]{8}$", RegexOptions.CultureInvariant)]
    private static partial Regex OperationIdPattern();

    /// <summary>Checks that a value is a well-formed operation identifier (no path parts).</summary>
    public static bool IsOperationId(string? value) => value is not null && OperationIdPattern().IsMatch(value);

    /// <summary>
    /// Takes the cross-process lock, or returns <c>null</c> when another process holds it.
    /// </summary>
    internal IDisposable? TryLock()
    {
        try
        {
            // The directory must exist before the lock file can be created inside it.
            EnsureDirectory();
            // FileShare.None stops any other handle from opening the file while this stream lives,
            // and disposing the returned stream releases the lock. The file is never deleted, so
            // OpenOrCreate reuses it.
            return new FileStream(Path.Combine(DirectoryPath, LockFileName), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.None);
        }
        catch (IOException ex) when (ex.HResult is SharingViolation or LockViolation or WouldBlock)
        {
            // Another holder of the lock file is the expected busy case, so it is reported as null
            // rather than as an error.
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Any other I/O or access failure means the directory itself cannot be used, not that
            // it is merely busy.
            throw new JournalUnavailableException(
                "The journal at " + DirectoryPath + " cannot be used: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Lists the identifiers of every journal in the directory, newest first.
    /// </summary>
    /// <returns>The operation identifiers, most recent first.</returns>
    internal IReadOnlyList<string> ListOperationIds()
    {
        try
        {
            if (!Directory.Exists(DirectoryPath))
            {
                // A directory that was never created simply has no history yet, so it gives an
                // empty list rather than an error.
                return [];
            }

            var ids = new List<string>();
            // The glob only narrows the files; IsOperationId then drops names that do not match
            // the exact pattern. The fixed-width timestamp makes ordinal order chronological, and
            // Reverse puts the newest first. Two ids from the same second differ only in their
            // random suffix, so their relative order is arbitrary.
            ids.AddRange(Directory.EnumerateFiles(DirectoryPath, "op-*.jsonl")
                .Select(Path.GetFileNameWithoutExtension)
                .Where(IsOperationId)
                .Order(StringComparer.Ordinal)
                .Reverse());
            return ids;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new JournalUnavailableException(
                "The journal at " + DirectoryPath + " cannot be read: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Loads an operation's journal, or <c>null</c> when it does not exist.
    /// </summary>
    /// <remarks>
    /// Works while a write is in flight; the journal is then reported as in progress.
    /// </remarks>
    internal OperationLog? Load(string operationId)
    {
        // Rejecting malformed ids here also keeps separators and relative segments out of PathOf,
        // so only files directly in DirectoryPath are opened.
        if (!IsOperationId(operationId))
        {
            return null;
        }

        var path = PathOf(operationId);
        try
        {
            // A sharing violation means a writer still holds the file; it is then read
            // alongside that writer and marked as in progress.
            var inProgress = false;
            FileStream stream;
            try
            {
                // Asking for FileShare.Read fails while a writer holds the file with write access,
                // and that failure is taken as the sign of an operation in flight.
                stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1);
            }
            catch (IOException ex) when (ex.HResult is SharingViolation or LockViolation)
            {
                inProgress = true;
                // The retry must allow ReadWrite so it can coexist with the writer's existing
                // write handle; Delete is allowed as well.
                stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete, 1);
            }

            using (stream)
            {
                OperationLog log;
                // Checking the length before allocating keeps an oversized file from being read
                // whole. Such a file is returned as an unreadable log rather than thrown as an
                // error.
                if (stream.Length > MaximumFileBytes)
                {
                    log = OperationLog.Unreadable(operationId,
                        "The operation's journal is larger than Tidy reads, so it cannot be relied on.");
                }
                else
                {
                    // The 64 MiB bound keeps this length within an array's range. With a live
                    // writer only the bytes present at this moment are read, and anything appended
                    // afterwards is left out.
                    var bytes = new byte[stream.Length];
                    stream.ReadExactly(bytes);
                    log = OperationLog.Parse(operationId, bytes);
                }

                // InProgress is set after either branch, so the unreadable log and the parsed log
                // both report it.
                log.InProgress = inProgress;
                return log;
            }
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            // A journal deleted between listing and loading, or a missing directory, counts as
            // absent.
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new JournalUnavailableException(
                "The journal of operation " + operationId + " cannot be read: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Creates a new journal with its header committed, ready for run entries.
    /// </summary>
    /// <param name="planId">The identifier of the plan being applied.</param>
    /// <param name="folder">The root that the operation rearranges files under.</param>
    /// <param name="moves">The moves the operation is about to perform.</param>
    /// <returns>The writer that records the rest of the run.</returns>
    internal OperationWriter Create(string planId, RootFolder folder, IReadOnlyList<JournalMove> moves)
    {
        try
        {
            // Any directory failure here comes out as JournalUnavailableException, and the handler
            // below rewraps it as JournalWriteException.
            EnsureDirectory();

            for (var attempt = 0; ; attempt++)
            {
                var operationId = NewOperationId();
                FileStream stream;
                try
                {
                    // CreateNew never overwrites, so an id that collides with an existing journal
                    // makes this open fail.
                    stream = new FileStream(PathOf(operationId), FileMode.CreateNew,
                        FileAccess.Write, FileShare.Read, 0, FileOptions.None);
                }
                catch (IOException) when (attempt < 3 && File.Exists(PathOf(operationId)))
                {
                    // A collision is retried with a fresh id for attempts 0 to 2. A fourth
                    // collision, or an IOException while the file does not exist, propagates.
                    continue;
                }

                // The writer takes ownership of the stream and starts numbering at sequence 0.
                var writer = new OperationWriter(stream, 0, _time, BeforeWrite);
                try
                {
                    // The header with the planned moves is committed before any move runs, so
                    // every journal begins with its full intent.
                    writer.Write(new JournalRecord
                    {
                        Type = RecordTypes.Operation,
                        OperationId = operationId,
                        PlanId = planId,
                        Folder = folder,
                        Moves = moves,
                    });
                }
                catch
                {
                    // If the header cannot be written, the half-made file is closed and removed so
                    // no journal without a header remains, then the failure is rethrown.
                    writer.Dispose();
                    TryDelete(operationId);
                    throw;
                }

                // Pruning runs only after the header is committed, and the new id is passed in so
                // the journal just created is never a candidate.
                Prune(keep: operationId);
                return writer;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JournalUnavailableException)
        {
            // Every failure in Create, including an unusable directory, reaches callers as a
            // JournalWriteException.
            throw new JournalWriteException(
                "The journal at " + DirectoryPath + " cannot be written: " + ex.Message, ex);
        }
    }

    /// <summary>The identifier of the operation a writer records.</summary>
    internal static string OperationIdOf(OperationWriter writer) => Path.GetFileNameWithoutExtension(writer.Path);

    /// <summary>
    /// Reopens an existing journal to add undo entries, cutting off anything torn
    /// after its last valid line first.
    /// </summary>
    internal OperationWriter Append(OperationLog log)
    {
        try
        {
            FileStream stream;
            // A reader that still holds the file blocks appending; that is waited out for a
            // bounded time rather than failing straight away.
            for (var waited = 0; ; waited++)
            {
                try
                {
                    // A reader that opened the file with FileShare.Read denies write access, so
                    // this open fails while that reader holds the file.
                    stream = new FileStream(PathOf(log.OperationId), FileMode.Open, FileAccess.Write,
                        FileShare.Read, 0, FileOptions.None);
                    break;
                }
                catch (IOException ex) when (ex.HResult is SharingViolation or LockViolation && waited < 50)
                {
                    // Retries up to 50 times, 20 ms apart, which is about one second in all. The
                    // 51st failure propagates and is rewrapped below.
                    Thread.Sleep(20);
                }
            }

            try
            {
                // Bytes beyond ValidLength are a torn tail from an interrupted write. Truncating
                // first keeps new records from being joined onto it, and flushing to disk makes
                // the cut durable before anything is appended.
                if (stream.Length != log.ValidLength)
                {
                    stream.SetLength(log.ValidLength);
                    stream.Flush(flushToDisk: true);
                }

                // Seeking after the truncation places new records directly after the last valid
                // line.
                stream.Seek(0, SeekOrigin.End);
                // Starting at NextSequence keeps record numbering continuous across the original
                // run and any undo.
                return new OperationWriter(stream, log.NextSequence, _time, BeforeWrite);
            }
            catch
            {
                // The stream is closed on any failure so a failed append does not leave the
                // journal held open.
                stream.Dispose();
                throw;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new JournalWriteException(
                "The journal of operation " + log.OperationId + " cannot be written: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Prepares the folder through its abstraction, giving anything it throws a useful message.
    /// </summary>
    private void EnsureDirectory()
    {
        try
        {
            // InvalidOperationException is caught too, so a custom preparer can report an unusable
            // folder that way.
            _prepareDirectory(DirectoryPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            throw new JournalUnavailableException(
                "The journal folder " + DirectoryPath + " cannot be used: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Builds an operation identifier from the current time and random bytes.
    /// </summary>
    private string NewOperationId()
    {
        // The invariant culture keeps the digits and calendar independent of the user's locale.
        // The fixed-width form matches the pattern's eight digits, T, six digits and Z.
        var stamp = _time.GetUtcNow().UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        // Eight lowercase hex characters, as the id pattern requires, keep operations started
        // within the same second apart.
        return $"op-{stamp}-{RandomNumberGenerator.GetHexString(8, lowercase: true)}";
    }

    /// <summary>
    /// Keeps the finished history within <see cref="MaximumOperations" />,
    /// deleting the oldest finished operations when it grows past the limit.
    /// </summary>
    private void Prune(string keep)
    {
        // A pruning failure must never fail the operation it was tacked onto: less history
        // is not a reason to lose work, so the journal is checked again next time.
        try
        {
            PruneOldest(keep);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JournalUnavailableException)
        {
            // Nothing pruned this time; the journal is still fully usable.
        }
    }

    /// <summary>Deletes finished operations that are past the retention limit, oldest first.</summary>
    private void PruneOldest(string keep)
    {
        // The list is newest first, so reversing it walks the oldest journals first.
        var ids = ListOperationIds();
        // For example, 103 journals give an excess of 3. The loop deletes up to three eligible
        // oldest ones and stops; if fewer qualify, the history stays above the limit until a later
        // prune.
        var excess = ids.Count - MaximumOperations;
        foreach (var id in ids.Reverse())
        {
            if (excess <= 0)
            {
                break;
            }

            // The journal just created is never loaded, and a journal that vanished loads as null.
            // Both are skipped without lowering the excess.
            var log = id == keep ? null : Load(id);
            // Operations that still need recovery are kept so they can still be finished or
            // undone.
            if (log is null || log.NeedsRecovery)
            {
                continue;
            }

            // Damaged journals are kept unless they are flagged IntentIncomplete, in which case
            // they may be deleted like finished ones.
            if (log.IsDamaged && !log.IntentIncomplete)
            {
                continue;
            }

            // Only a successful delete lowers the excess, so a journal that cannot be removed
            // leaves room for an older-than-limit one further along.
            if (TryDelete(id))
            {
                excess--;
            }
        }
    }

    /// <summary>Deletes a journal, swallowing the failures a concurrent reader can cause.</summary>
    private bool TryDelete(string operationId)
    {
        try
        {
            // File.Delete does not throw when the file is already gone, so a journal removed
            // meanwhile still counts as deleted.
            File.Delete(PathOf(operationId));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Still needed, or still open in another window; try again next time.
            return false;
        }
    }
}

/// <summary>Means the journal directory cannot be used at all.</summary>
internal sealed class JournalUnavailableException : Exception
{
    /// <summary>Initializes a new instance of the <see cref="JournalUnavailableException"/> class.</summary>
    public JournalUnavailableException()
    {
    }

    /// <summary>Initializes a new instance of the <see cref="JournalUnavailableException"/> class.</summary>
    public JournalUnavailableException(string message)
        : base(message)
    {
    }

    /// <summary>Initializes a new instance of the <see cref="JournalUnavailableException"/> class.</summary>
    public JournalUnavailableException(string message, Exception? innerException)
        : base(message, innerException)
    {
    }
}
