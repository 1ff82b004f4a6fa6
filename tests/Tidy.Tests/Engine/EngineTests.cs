/*
 * Drives the Windows engine end to end on real files in a temporary Downloads folder, with the
 * journal kept beside it. Scan, plan, apply, history, undo and recover are called through
 * ITidyEngine, and the results are checked against what is on disk afterwards. Put and Has create
 * and check files relative to the folder. Plan and Apply wrap the two calls most tests make in
 * sequence, since an apply needs the plan together with its id. Some tests write journal records
 * through JournalStore directly, or hold its lock, to reach states a normal run leaves only when
 * it is cut short.
 */
using Tidy.Contracts;
using Tidy.Core.Journal;
using Tidy.Windows;

namespace Tidy.Tests.Engine;

/// <summary>The engine as the programs create it, on a temporary folder and journal.</summary>
public sealed class EngineTests : IDisposable
{
    /// <summary>
    /// The parent of both the scanned folder and the journal, so Dispose removes both at once.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("tidy-engine-").FullName;
    private readonly string _folder;
    private readonly string _journal;
    private readonly ITidyEngine _engine;

    public EngineTests()
    {
        _folder = Directory.CreateDirectory(Path.Combine(_root, "Downloads")).FullName;
        _journal = Path.Combine(_root, "journal");
        _engine = WindowsTidyEngine.Create(_journal, null);
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Creates any parent folders first, so a path such as Documents/a.pdf can seed a category
    /// folder before planning.
    /// </summary>
    private string Put(string relative, string text = "data")
    {
        var path = Path.Combine(_folder, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    private bool Has(string relative) => File.Exists(Path.Combine(_folder, relative));

    /// <summary>
    /// Only the collision policy is set. The plan's own PlanId is what Apply sends back as the
    /// approved id.
    /// </summary>
    private async Task<TidyPlan> Plan(CollisionPolicy onCollision = CollisionPolicy.Skip) =>
        (await _engine.PlanAsync(new PlanRequest(_folder) { Options = new TidyOptions { OnCollision = onCollision } })).Plan!;

    private async Task<ApplyResult> Apply(TidyPlan plan) => await _engine.ApplyAsync(new ApplyRequest(plan, plan.PlanId));

    [Fact]
    public async Task Scan_classifies_the_entries_and_changes_nothing()
    {
        Put("a.pdf");
        Put("b.jpg");
        Put("c.crdownload");
        Directory.CreateDirectory(Path.Combine(_folder, "sub"));

        // A scan classifies without moving anything. The .crdownload is an in-progress download,
        // the subfolder is skipped as a folder, and a.pdf is still in the root afterwards.
        var result = await _engine.ScanAsync(new ScanRequest(_folder));

        Assert.Equal(FolderStatus.Ok, result.Status);
        var items = result.Items.ToDictionary(item => item.Name);
        Assert.Equal(FileCategory.Documents, items["a.pdf"].Classification.Category);
        Assert.Null(items["b.jpg"].SkipReason);
        Assert.Equal(SkipReason.InProgressDownload, items["c.crdownload"].SkipReason);
        Assert.Equal(SkipReason.Folder, items["sub"].SkipReason);
        Assert.True(Has("a.pdf"));
    }

    [Fact]
    public async Task Scan_reports_a_missing_folder()
    {
        var result = await _engine.ScanAsync(new ScanRequest(Path.Combine(_root, "nowhere")));

        Assert.Equal(FolderStatus.NotFound, result.Status);
    }

    [Fact]
    public async Task Apply_moves_the_ready_files_and_undo_moves_them_back()
    {
        Put("a.pdf");
        Put("b.jpg");
        // Both moves are Ready, since no category folders exist yet.
        var plan = await Plan();

        var applied = await Apply(plan);

        Assert.Equal(RunStatus.Completed, applied.Status);
        Assert.All(applied.Outcomes, outcome => Assert.Equal(MoveState.Succeeded, outcome.State));
        Assert.True(Has("Documents/a.pdf") && Has("Images/b.jpg"));
        Assert.False(Has("a.pdf"));

        var history = await _engine.GetHistoryAsync(new HistoryRequest { IncludeEntries = true });
        var operation = Assert.Single(history.Operations);
        Assert.Equal(applied.OperationId, operation.OperationId);
        Assert.Equal(OperationStatus.Completed, operation.Status);
        Assert.Equal(2, operation.MovesInPlace);

        // Undo puts both files back and removes Documents and Images, the folders the apply had
        // created.
        var undone = await _engine.UndoAsync(new UndoRequest(applied.OperationId!));

        Assert.Equal(RunStatus.Completed, undone.Status);
        Assert.True(Has("a.pdf") && Has("b.jpg"));
        Assert.Equal(["Documents", "Images"], undone.FoldersRemoved.Order());
        Assert.False(Directory.Exists(Path.Combine(_folder, "Documents")));
        var shown = await _engine.GetHistoryAsync(new HistoryRequest { OperationId = applied.OperationId });
        Assert.Equal(UndoState.Undone, Assert.Single(shown.Operations).Undo);
    }

    [Fact]
    public async Task Apply_and_undo_take_only_the_listed_moves()
    {
        Put("a.pdf");
        Put("b.jpg");
        var plan = await Plan();
        var first = plan.Moves[0];

        // MoveIds limits the apply to the first move. The other is reported NotAttempted and b.jpg
        // stays in the root.
        var applied = await _engine.ApplyAsync(new ApplyRequest(plan, plan.PlanId) { MoveIds = [first.MoveId] });

        Assert.Equal([MoveState.Succeeded, MoveState.NotAttempted], applied.Outcomes.Select(outcome => outcome.State));
        Assert.True(Has("Documents/a.pdf") && Has("b.jpg"));

        // Undo naming a move that is not in the operation is rejected as UnknownMove. Undoing the
        // same move twice is rejected the second time as MoveNotReady, because the move is no
        // longer in place.
        var unknown = await _engine.UndoAsync(new UndoRequest(applied.OperationId!) { MoveIds = ["m9999"] });
        Assert.Equal(RejectionReason.UnknownMove, unknown.Rejection);

        var once = await _engine.UndoAsync(new UndoRequest(applied.OperationId!) { MoveIds = [first.MoveId] });
        var again = await _engine.UndoAsync(new UndoRequest(applied.OperationId!) { MoveIds = [first.MoveId] });
        Assert.Equal(RunStatus.Completed, once.Status);
        Assert.Equal(RejectionReason.MoveNotReady, again.Rejection);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task A_saved_plan_moves_what_is_unchanged_and_leaves_a_changed_file(bool stopOnFirstProblem)
    {
        Put("a.pdf");
        Put("b.jpg");
        Put("c.mp3");
        var plan = await Plan();
        // After planning, a new file appears and b.jpg is edited. new.zip is not in the plan and
        // stays, and b.jpg fails as FileChanged. c.mp3 comes after b.jpg in name order: with
        // StopOnFirstProblem it is not attempted, otherwise it still moves.
        Put("new.zip");
        File.AppendAllText(Path.Combine(_folder, "b.jpg"), " edited");

        var result = await _engine.ApplyAsync(new ApplyRequest(plan, plan.PlanId) { StopOnFirstProblem = stopOnFirstProblem });

        Assert.Equal(RunStatus.CompletedWithProblems, result.Status);
        var outcomes = plan.Moves.ToDictionary(move => move.Source.Name, move => result.Outcomes.Single(outcome => outcome.MoveId == move.MoveId));
        Assert.Equal(TidyProblem.FileChanged, outcomes["b.jpg"].Problem);
        Assert.True(Has("b.jpg") && Has("new.zip"));
        Assert.Equal(stopOnFirstProblem ? MoveState.NotAttempted : MoveState.Succeeded, outcomes["c.mp3"].State);
        Assert.Equal(!stopOnFirstProblem, Has("Audio/c.mp3"));
    }

    [Fact]
    public async Task Apply_refuses_a_wrong_id_and_a_replaced_folder_and_moves_nothing()
    {
        Put("a.pdf");
        var plan = await Plan();

        // An id that does not match the plan is rejected before anything runs.
        var wrong = await _engine.ApplyAsync(new ApplyRequest(plan, "0123456789abcdef0123456789abcdef"));
        // The old folder is kept under another name, so the new one cannot reuse its file id.
        Directory.Move(_folder, Path.Combine(_root, "old"));
        Put("a.pdf");
        var changed = await Apply(plan);

        Assert.Equal(RejectionReason.PlanIdMismatch, wrong.Rejection);
        Assert.Equal(RejectionReason.FolderChanged, changed.Rejection);
        Assert.True(Has("a.pdf"));
        // Neither refusal leaves an operation in history, so a rejected apply writes no journal.
        Assert.Empty((await _engine.GetHistoryAsync(new HistoryRequest())).Operations);
    }

    [Fact]
    public async Task Apply_refuses_an_invalid_plan()
    {
        Put("a.pdf");
        var plan = await Plan();
        // The destination name is changed after planning while the original id is kept. The result
        // is InvalidPlan rather than an id mismatch, and the file stays put.
        var tampered = plan with { Moves = [plan.Moves[0] with { DestinationName = "..\\a.pdf" }] };

        var result = await _engine.ApplyAsync(new ApplyRequest(tampered, tampered.PlanId));

        Assert.Equal(RejectionReason.InvalidPlan, result.Rejection);
        Assert.True(Has("a.pdf"));
    }

    /// <summary>
    /// Under skip, the move is blocked and a.pdf stays in the root. Under rename, it goes in as a
    /// (2).pdf. Either way, the existing Documents/a.pdf keeps its content.
    /// </summary>
    [Theory]
    [InlineData(CollisionPolicy.Skip, "Documents/a.pdf", MoveReadiness.Blocked)]
    [InlineData(CollisionPolicy.RenameWithSuffix, "Documents/a (2).pdf", MoveReadiness.Ready)]
    public async Task A_taken_name_is_never_overwritten(CollisionPolicy policy, string expected, MoveReadiness readiness)
    {
        Put("a.pdf", "mine");
        Put("Documents/a.pdf", "theirs");
        var plan = await Plan(policy);

        await Apply(plan);

        Assert.Equal(readiness, Assert.Single(plan.Moves).Readiness);
        Assert.Equal("theirs", File.ReadAllText(Path.Combine(_folder, "Documents/a.pdf")));
        Assert.Equal(policy == CollisionPolicy.Skip, Has("a.pdf"));
        Assert.True(Has(expected));
    }

    [Fact]
    public async Task Undo_leaves_a_changed_file_where_it_is()
    {
        Put("a.pdf");
        var applied = await Apply(await Plan());
        // Editing the moved file after the apply makes undo treat it as changed. It stays in
        // Documents, and that folder is not removed because it still holds the file.
        File.AppendAllText(Path.Combine(_folder, "Documents/a.pdf"), " edited");

        var undone = await _engine.UndoAsync(new UndoRequest(applied.OperationId!));

        Assert.Equal(RunStatus.CompletedWithProblems, undone.Status);
        Assert.Equal(TidyProblem.FileChanged, Assert.Single(undone.Outcomes).Problem);
        Assert.True(Has("Documents/a.pdf"));
        Assert.False(Has("a.pdf"));
        Assert.Empty(undone.FoldersRemoved);
    }

    [Fact]
    public async Task Recover_settles_an_apply_cut_short_by_where_the_file_is()
    {
        Put("a.pdf");
        Put("b.jpg");
        var plan = await Plan();
        var store = new JournalStore(_journal);
        string operationId;
        // An apply that journaled both moves as started, moved one file, and stopped.
        using (var writer = store.Create(plan.PlanId, plan.Root, [.. plan.Moves.Select(move => new JournalMove
        {
            MoveId = move.MoveId, SourceName = move.Source.Name, SourcePath = move.Source.Path, DestinationFolder = move.DestinationFolder,
            DestinationName = move.DestinationName, DestinationPath = move.DestinationPath, Identity = move.Source.Identity!,
        })]))
        {
            // Read inside the using block, since the id comes from the writer.
            operationId = JournalStore.OperationIdOf(writer);
            foreach (var move in plan.Moves)
            {
                writer.Write(new JournalRecord { Type = RecordTypes.MoveStarted, MoveId = move.MoveId });
            }
        }
        // The disk is set up as if only the first move had finished: a.pdf is in Documents and
        // b.jpg is still in the root. Recovery goes by where each file is, reconciling the first
        // move as moved and the second as not moved.
        Directory.CreateDirectory(Path.Combine(_folder, "Documents"));
        File.Move(Path.Combine(_folder, "a.pdf"), Path.Combine(_folder, "Documents/a.pdf"));
        Assert.Equal(OperationStatus.Interrupted,
            Assert.Single((await _engine.GetHistoryAsync(new HistoryRequest())).Operations).Status);

        var result = await _engine.RecoverAsync();

        Assert.Equal(RunStatus.Completed, result.Status);
        Assert.Equal([MoveState.ReconciledMoved, MoveState.ReconciledNotMoved], result.Reconciled.Select(move => move.State));
        var record = Assert.Single((await _engine.GetHistoryAsync(new HistoryRequest { OperationId = operationId })).Operations);
        Assert.Equal(OperationStatus.Recovered, record.Status);
        Assert.Equal(1, record.MovesInPlace);
        // Once recovered, the operation no longer needs recovery, so a second call has nothing to
        // do.
        Assert.Equal(RunStatus.NothingToDo, (await _engine.RecoverAsync()).Status);
    }

    [Fact]
    public async Task A_second_run_is_refused_while_the_lock_is_held()
    {
        Put("a.pdf");
        var plan = await Plan();

        // A separate store holding the lock stands in for another run. The engine rejects the
        // apply, and the file stays where it was.
        using (new JournalStore(_journal).TryLock())
        {
            var result = await Apply(plan);

            Assert.Equal(RejectionReason.AnotherOperationRunning, result.Rejection);
        }

        Assert.True(Has("a.pdf"));
    }

    [Fact]
    public async Task A_cancelled_apply_moves_nothing_more()
    {
        Put("a.pdf");
        var plan = await Plan();
        using var cancelled = new CancellationTokenSource();

        // The progress callback cancels the token when the Applying stage is reported. The result
        // is Canceled and a.pdf is not moved.
        var result = await _engine.ApplyAsync(new ApplyRequest(plan, plan.PlanId), new CancelOnApplying(cancelled), cancelled.Token);

        Assert.Equal(RunStatus.Canceled, result.Status);
        Assert.True(Has("a.pdf"));
    }

    /// <summary>Cancels as soon as moving begins, on the engine's own thread.</summary>
    private sealed class CancelOnApplying(CancellationTokenSource source) : IProgress<TidyProgress>
    {
        public void Report(TidyProgress value)
        {
            if (value.Stage == TidyStage.Applying) source.Cancel();
        }
    }
}
