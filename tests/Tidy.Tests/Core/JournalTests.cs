/*
 * Exercises the journal store against a fresh temporary folder. Runs are written through the
 * writer that Create returns, then read back with Load and checked for the intent, the state of
 * each move, damage flags and the next sequence number. CreateRun builds the shared fixture: a
 * two-move run whose second move is either left started or closed with a failure and an end
 * record. The store gets a stepping clock, so each operation id sorts after the one made before
 * it, which the pruning test relies on. Dispose deletes the folder and everything in it.
 */
using System.Text;
using Tidy.Contracts;
using Tidy.Core.Journal;

namespace Tidy.Tests.Core;

public sealed class JournalTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test writes into its own folder and
    /// never sees another test's journals.
    /// </summary>
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("tidy-journal-");
    private readonly JournalStore _store;

    public JournalTests() => _store = new JournalStore(_folder.FullName, new SteppingTime());

    public void Dispose() => _folder.Delete(recursive: true);

    private static JournalMove Move(string id) => new()
    {
        MoveId = id, SourceName = id + ".pdf", SourcePath = @"C:\d\" + id + ".pdf", DestinationFolder = "Documents",
        DestinationName = id + ".pdf", DestinationPath = @"C:\d\Documents\" + id + ".pdf", Identity = Data.Identity(id),
    };

    /// <summary>
    /// Writes a folder creation, then m0001 started and succeeded, then m0002 started. With
    /// finished false the run stops there, which Load reports as needing recovery. With finished
    /// true, m0002 fails and an end record closes the run. The writer is disposed as the method
    /// returns, after the id has been read from it.
    /// </summary>
    private string CreateRun(bool finished)
    {
        using var writer = _store.Create("plan", Data.Root, [Move("m0001"), Move("m0002")]);
        writer.Write(new JournalRecord { Type = RecordTypes.FolderCreated, FolderName = "Documents", FolderId = "f1" });
        writer.Write(new JournalRecord { Type = RecordTypes.MoveStarted, MoveId = "m0001" });
        writer.Write(new JournalRecord { Type = RecordTypes.MoveSucceeded, MoveId = "m0001", FinalPath = @"C:\d\Documents\m0001.pdf" });
        writer.Write(new JournalRecord { Type = RecordTypes.MoveStarted, MoveId = "m0002" });
        if (finished)
        {
            writer.Write(new JournalRecord { Type = RecordTypes.MoveFailed, MoveId = "m0002", Problem = TidyProblem.FileChanged });
            writer.Write(new JournalRecord { Type = RecordTypes.End, Status = OperationStatus.CompletedWithProblems });
        }
        return JournalStore.OperationIdOf(writer);
    }

    [Fact]
    public void Reloads_the_intent_and_what_each_move_did()
    {
        var id = CreateRun(finished: false);
        var log = _store.Load(id)!;

        Assert.True(JournalStore.IsOperationId(id));
        Assert.Equal(("plan", Data.Root, false), (log.PlanId, log.Folder, log.IsDamaged));
        Assert.Equal([new CreatedFolder("Documents", "f1")], log.FoldersCreated);
        Assert.True(log.Entries[0].IsInPlace);
        Assert.Equal(MoveState.Interrupted, log.Entries[1].Apply);
        Assert.True(log.NeedsRecovery);
        // The header takes sequence 0, as the theory data below shows, and the four records of the
        // unfinished run take 1 to 4, so the next is 5.
        Assert.Equal(5, log.NextSequence);
        Assert.Equal([id], _store.ListOperationIds());

        var finished = _store.Load(CreateRun(finished: true))!;
        Assert.Equal((OperationStatus.CompletedWithProblems, MoveState.Failed, TidyProblem.FileChanged),
            (finished.Status, finished.Entries[1].Apply, finished.Entries[1].Problem));
        Assert.False(finished.NeedsRecovery);
    }

    [Fact]
    public void Append_cuts_a_torn_tail_and_continues_the_sequence()
    {
        var id = CreateRun(finished: false);
        var path = Path.Combine(_folder.FullName, id + ".jsonl");
        // Half a record with no closing brace and no newline, as a write cut off mid-line would
        // leave. Load treats it as a torn tail rather than damage, and ValidLength stops before
        // it.
        File.AppendAllText(path, "{\"v\":1,\"seq\":5,\"type\":\"moveSucc");
        var torn = _store.Load(id)!;
        Assert.False(torn.IsDamaged);
        Assert.True(torn.ValidLength < new FileInfo(path).Length);

        // Append cuts the file back to ValidLength before writing, so the fragment disappears. The
        // four records take sequence 5 to 8, leaving NextSequence at 9.
        using (var writer = _store.Append(torn))
        {
            writer.Write(new JournalRecord { Type = RecordTypes.MoveReconciled, MoveId = "m0002", State = MoveState.ReconciledMoved });
            writer.Write(new JournalRecord { Type = RecordTypes.End, Status = OperationStatus.Recovered });
            writer.Write(new JournalRecord { Type = RecordTypes.UndoStarted, MoveId = "m0001" });
            writer.Write(new JournalRecord { Type = RecordTypes.UndoSucceeded, MoveId = "m0001" });
        }

        var log = _store.Load(id)!;
        Assert.False(log.IsDamaged);
        Assert.Equal((OperationStatus.Recovered, 9L, false), (log.Status, log.NextSequence, log.NeedsRecovery));
        // m0001 is no longer in place once its undo has succeeded, while m0002, reconciled as
        // moved, is.
        Assert.Equal((false, true), (log.Entries[0].IsInPlace, log.Entries[1].IsInPlace));
        Assert.DoesNotContain("moveSucc\"", File.ReadAllText(path));
        Assert.Equal(new FileInfo(path).Length, log.ValidLength);
    }

    /// <summary>
    /// Each case replaces the file's content, with HEADER swapped for the run's real first line. An
    /// empty file or a cut-short header leaves the intent incomplete. A missing header, a record
    /// that skips sequence 1, a line that is not JSON, a move id absent from the intent, or a
    /// version other than 1 damages the log but keeps the intent.
    /// </summary>
    [Theory]
    [InlineData("", true)]
    [InlineData("{\"v\":1,\"seq\":0,\"type\":\"operation\",\"operationId\":\"x\"", true)]
    [InlineData("{\"v\":1,\"seq\":0,\"type\":\"moveStarted\",\"moveId\":\"m0001\"}\n", false)]
    [InlineData("HEADER{\"v\":1,\"seq\":2,\"type\":\"end\",\"status\":\"completed\"}\n", false)]
    [InlineData("HEADERnot json\n", false)]
    [InlineData("HEADER{\"v\":1,\"seq\":1,\"type\":\"moveSucceeded\",\"moveId\":\"m9999\"}\n", false)]
    [InlineData("HEADER{\"v\":2,\"seq\":1,\"type\":\"end\",\"status\":\"completed\"}\n", false)]
    public void Unreadable_lines_mark_the_log_damaged(string content, bool intentIncomplete)
    {
        var id = CreateRun(finished: false);
        var path = Path.Combine(_folder.FullName, id + ".jsonl");
        var header = File.ReadLines(path).First() + "\n";
        File.WriteAllText(path, content.Replace("HEADER", header));

        var log = _store.Load(id)!;
        Assert.True(log.IsDamaged);
        Assert.Equal(intentIncomplete, log.IntentIncomplete);
        Assert.False(log.NeedsRecovery);
        Assert.NotNull(log.Detail);
    }

    [Fact]
    public void Prunes_the_oldest_finished_operations_past_the_limit()
    {
        // The unfinished run is made first, so it is the oldest, yet it survives. With
        // MaximumOperations + 2 runs, the two oldest finished ones are removed, and the list comes
        // back newest first.
        var unfinished = CreateRun(finished: false);
        var ids = Enumerable.Range(0, JournalStore.MaximumOperations + 1).Select(_ => CreateRun(finished: true)).ToList();

        var kept = _store.ListOperationIds();
        Assert.Equal(JournalStore.MaximumOperations, kept.Count);
        Assert.Contains(unfinished, kept);
        Assert.DoesNotContain(ids[0], kept);
        Assert.DoesNotContain(ids[1], kept);
        Assert.Equal(ids[^1], kept[0]);
    }

    /// <summary>A clock a second further on at every reading, so operation ids sort in creation order.</summary>
    private sealed class SteppingTime : TimeProvider
    {
        private DateTimeOffset _now = new(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);

        /// <summary>
        /// Assigns and returns the stepped value, so no two readings give the same instant.
        /// </summary>
        public override DateTimeOffset GetUtcNow() => _now = _now.AddSeconds(1);
    }
}
