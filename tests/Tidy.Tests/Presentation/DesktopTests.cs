/*
 * Drives the main view model, with its Organize and History pages, against the real engine. The
 * test class itself stands in for the clipboard, folder picker, known folders, path probe and
 * shell services. Each test body runs inside OnUi, which installs a single-threaded
 * synchronization context and pumps its queue until the body's task ends, so every await resumes
 * on one thread. Until polls a condition between those pumped callbacks, for work the view models
 * start without handing back a task. The engine gets a stepping clock so that operations sort in
 * the order they were made.
 */
using System.Collections.Concurrent;
using Tidy.Contracts;
using Tidy.Core.Journal;
using Tidy.Presentation.Input;
using Tidy.Presentation.Services;
using Tidy.Presentation.ViewModels;
using Tidy.Windows;

namespace Tidy.Tests.Presentation;

/// <summary>The window's view models over the real engine, on one UI-like thread, as the window drives them.</summary>
public sealed class DesktopTests : IDisposable, IClipboardService, IFolderPickerService, IKnownFolders, IPathProbe, IShellService
{
    private readonly string _root = Directory.CreateTempSubdirectory("tidy-desktop-").FullName;
    private readonly string _folder;
    private readonly string _journal;
    private readonly ITidyEngine _engine;
    private readonly MainViewModel _main;
    /// <summary>
    /// The last text passed to the clipboard service, read by the copy-id check.
    /// </summary>
    private string? _copied;

    public DesktopTests()
    {
        _folder = Directory.CreateDirectory(Path.Combine(_root, "Downloads")).FullName;
        _journal = Path.Combine(_root, "journal");
        _engine = WindowsTidyEngine.Create(_journal, new SteppingClock());
        _main = new MainViewModel(_engine, this, this, this, this, this, TimeProvider.System);
    }

    public void Dispose()
    {
        _main.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    private void Put(string name) => File.WriteAllText(Path.Combine(_folder, name), name);

    private bool Has(string relative) => File.Exists(Path.Combine(_folder, relative));

    private async Task<TidyPlan> Plan() => (await _engine.PlanAsync(new PlanRequest(_folder))).Plan!;

    [Fact]
    public void Organise_moves_the_confirmed_plan_and_its_undo_opens_in_history() => OnUi(async () =>
    {
        Put("a.pdf");
        Put("b.jpg");
        var organize = _main.Organize;
        await _main.InitializeAsync(StartupOptions.Default);
        // After a scan, the box shows the folder's name, Downloads, in place of the full path. The
        // second scan checks that this name is not then taken as the folder to scan, which would
        // raise a folder error.
        organize.FolderText = _folder;

        await organize.ScanTypedFolderAsync();
        Assert.Equal("Downloads", organize.FolderText);
        // Scanning again with the box untouched scans the same folder, not its bare name.
        await organize.ScanTypedFolderAsync();
        Assert.Null(organize.FolderError);
        Assert.Equal(OrganizeState.Review, organize.State);
        // ApplyCommand only opens the confirmation. ApplyApprovedPlanAsync is what performs the
        // moves.
        organize.ApplyCommand.Execute(null);
        Assert.True(organize.IsConfirming);
        await organize.ApplyApprovedPlanAsync();

        Assert.Equal(OrganizeState.Results, organize.State);
        Assert.Equal(2, organize.Result!.Moved);
        Assert.True(Has("Documents/a.pdf") && Has("Images/b.jpg"));
        // Undoing from the results page switches to History and loads the undo preflight without
        // returning a task, hence the wait.
        organize.UndoResultCommand.Execute(null);
        Assert.Equal(Page.History, _main.Page);
        await Until(() => _main.History.Preflight is not null);
        Assert.Equal(organize.Result.OperationId, _main.History.Preflight!.OperationId);
        Assert.Equal(2, _main.History.Preflight.CandidateCount);
    });

    /// <summary>
    /// Blank, relative and web-address input each gets its own fixed error text, and the page stays
    /// on Start.
    /// </summary>
    [Theory]
    [InlineData("  ", FolderInput.EmptyError)]
    [InlineData("Downloads", FolderInput.RelativeError)]
    [InlineData("https://example.org/x", FolderInput.WebAddressError)]
    public void A_folder_box_without_a_full_path_is_refused(string text, string error) => OnUi(async () =>
    {
        _main.Organize.FolderText = text;

        await _main.Organize.ScanTypedFolderAsync();

        Assert.Equal(error, _main.Organize.FolderError);
        Assert.Equal(OrganizeState.Start, _main.Organize.State);
    });

    [Fact]
    public void A_folder_changed_after_review_shows_the_new_plan_and_moves_nothing() => OnUi(async () =>
    {
        Put("a.pdf");
        var organize = _main.Organize;
        // Starting with a folder scans and plans it at once, so a plan is ready for review.
        await _main.InitializeAsync(new StartupOptions(_folder));
        var reviewed = organize.Plan!.PlanId;
        organize.ApplyCommand.Execute(null);
        // A file added after review makes the approved plan stale. Applying instead shows a new
        // plan with the stale notice, moves nothing and leaves the busy gate free.
        Put("c.png");

        await organize.ApplyApprovedPlanAsync();

        Assert.Equal(OrganizeState.Review, organize.State);
        Assert.Equal(OrganizeViewModel.StaleNotice, organize.Notice);
        Assert.NotEqual(reviewed, organize.Plan!.PlanId);
        Assert.True(Has("a.pdf") && Has("c.png"));
        Assert.False(_main.Gate.IsBusy);
    });

    [Fact]
    public void History_lists_newest_first_and_undoes_the_selected_operation() => OnUi(async () =>
    {
        Put("a.pdf");
        Put("b.jpg");
        var plan = await Plan();
        // Two operations: the first moves only a.pdf, and the second, from a fresh plan, moves
        // b.jpg. The list is newest first, so the first operation is at index 1.
        var first = await _engine.ApplyAsync(new ApplyRequest(plan, plan.PlanId) { MoveIds = [plan.Moves[0].MoveId] });
        plan = await Plan();
        await _engine.ApplyAsync(new ApplyRequest(plan, plan.PlanId));
        var history = _main.History;

        await history.RefreshAsync();
        Assert.Equal(HistoryState.List, history.State);
        Assert.Equal([first.OperationId], history.Operations.Skip(1).Select(operation => operation.OperationId));
        history.SelectedOperation = history.Operations[1];
        // Selecting an operation loads its detail in the background, so the wait checks both the
        // id and the loading flag.
        await Until(() => history.Detail?.OperationId == first.OperationId && !history.IsLoadingDetail);
        history.CopyOperationIdCommand.Execute(null);
        Assert.Equal(first.OperationId, _copied);

        await history.OpenUndoAsync();
        Assert.True(history.IsConfirmingUndo && history.Preflight!.CanConfirm);
        await history.UndoAsync();

        Assert.Equal(RunStatus.Completed, history.UndoResult!.Status);
        Assert.Equal(1, history.UndoResult.Moved);
        Assert.True(history.ShowsUndoResult);
        Assert.Equal(UndoState.Undone, history.Detail!.Record.Undo);
        Assert.True(Has("a.pdf") && Has("Images/b.jpg"));

        // The window closed while an undo runs: the run ends without reading the journal again.
        history.SelectedOperation = history.Operations[0];
        await Until(() => history.Detail?.OperationId != first.OperationId && !history.IsLoadingDetail);
        await history.OpenUndoAsync();
        var undoing = history.UndoAsync();
        history.Dispose();
        await undoing;
        Assert.False(_main.Gate.IsBusy);
    });

    [Fact]
    public void An_interrupted_operation_is_announced_and_checked() => OnUi(async () =>
    {
        Put("a.pdf");
        var plan = await Plan();
        // An apply that journaled its move as started, moved the file, and stopped.
        using (var writer = new JournalStore(_journal).Create(plan.PlanId, plan.Root, [.. plan.Moves.Select(move => new JournalMove
        {
            MoveId = move.MoveId, SourceName = move.Source.Name, SourcePath = move.Source.Path, DestinationFolder = move.DestinationFolder,
            DestinationName = move.DestinationName, DestinationPath = move.DestinationPath, Identity = move.Source.Identity!,
        })]))
        {
            writer.Write(new JournalRecord { Type = RecordTypes.MoveStarted, MoveId = plan.Moves[0].MoveId });
        }
        // a.pdf is moved by hand as the interrupted apply would have done, so recovery finds it at
        // its destination and marks the operation Recovered.
        Directory.CreateDirectory(Path.Combine(_folder, "Documents"));
        File.Move(Path.Combine(_folder, "a.pdf"), Path.Combine(_folder, "Documents/a.pdf"));

        await _main.InitializeAsync(StartupOptions.Default);
        Assert.True(_main.ShowsRecoveryBanner);
        _main.CheckInterruptedCommand.Execute(null);
        // The command returns no task, so the test waits until a recovery result is shown, History
        // is idle and the banner's notice has cleared.
        await Until(() => _main.History.Recovery is not null && !_main.History.IsBusy && _main.RecoveryNotice is null);

        Assert.Equal(Page.History, _main.Page);
        Assert.Equal(Tone.Success, _main.History.Recovery!.Tone);
        Assert.Equal(OperationStatus.Recovered, Assert.Single(_main.History.Operations).Record.Status);
        Assert.True(Has("Documents/a.pdf"));
    });

    private static async Task Until(Func<bool> done)
    {
        // Polls every 10 ms, failing the test after 1000 tries, roughly ten seconds.
        for (var wait = 0; !done(); wait++)
        {
            Assert.True(wait < 1000, "timed out");
            await Task.Delay(10);
        }
    }

    /// <summary>Runs the body with every continuation on this one thread, as the window's dispatcher would.</summary>
    private static void OnUi(Func<Task> body)
    {
        var previous = SynchronizationContext.Current;
        var ui = new UiContext();
        SynchronizationContext.SetSynchronizationContext(ui);
        try
        {
            var task = body();
            // When the body's task ends, the queue is closed from a pool thread, which ends the
            // loop below. GetResult then rethrows any failure from the body.
            task.ContinueWith(_ => ui.Queue.CompleteAdding(), TaskScheduler.Default);
            // Runs each posted continuation on this thread in the order it was posted.
            foreach (var (callback, state) in ui.Queue.GetConsumingEnumerable()) callback(state);
            task.GetAwaiter().GetResult();
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    private sealed class UiContext : SynchronizationContext
    {
        public readonly BlockingCollection<(SendOrPostCallback, object?)> Queue = new();

        public override void Post(SendOrPostCallback d, object? state)
        {
            try { Queue.Add((d, state)); }
            catch (InvalidOperationException) { } // the test has ended; late reports are dropped
        }
    }

    /// <summary>
    /// Records the text and reports success for any non-null text.
    /// </summary>
    public bool TrySetText(string text) => (_copied = text) is not null;

    /// <summary>
    /// Returns null, as a cancelled picker would.
    /// </summary>
    public string? PickFolder(string? initialDirectory) => null;

    public string Downloads => _folder;

    public IReadOnlyList<KnownFolder> Suggestions => [];

    /// <summary>
    /// Answers from the real file system.
    /// </summary>
    public PathPresence Probe(string? path) => Path.Exists(path) ? PathPresence.Present : PathPresence.Absent;

    public Task<bool> ShowInExplorerAsync(string path) => Task.FromResult(true);

    /// <summary>A clock a second on at every reading, so operations made in one test sort in the order they were made.</summary>
    private sealed class SteppingClock : TimeProvider
    {
        private DateTimeOffset _now = DateTimeOffset.UtcNow;

        /// <summary>
        /// Assigns and returns the stepped value, so no two readings give the same instant.
        /// </summary>
        public override DateTimeOffset GetUtcNow() => _now = _now.AddSeconds(1);
    }
}
