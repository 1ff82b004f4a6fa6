/*
 * Drives the history window: it reads the journal through the engine on the thread pool, wraps
 * each record in an OperationViewModel, and loads the selected operation's full record in a second
 * read. Undo runs in two stages. A disk preflight opens a confirmation, and the confirmed run
 * sends only the preflight's restorable move IDs to the engine, then reads the journal again. Undo
 * and recovery both take the shared MutationGate, share one cancellation source for Stop, and
 * report through the same progress properties. Three generation counters let each awaited read
 * check on return whether something newer has replaced it. If so, it drops its answer. Every await
 * resumes on the captured context, so all state is changed there.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using Tidy.Contracts;
using Tidy.Presentation.Formatting;
using Tidy.Presentation.Mvvm;
using Tidy.Presentation.Services;

namespace Tidy.Presentation.ViewModels;

/// <summary>
/// The journal window: operations newest first, one at a time with their moves and their conflicts.
/// For crash recovery the engine judges what really happened on disk and records that, moving
/// no files.
///
/// Before anything moves files back, every move is checked against the disk, changed files
/// included. The confirmation offers exactly the moves that can be restored, together with the
/// conflicts that were found. A preflight never travels to a different operation.
/// </summary>
public sealed class HistoryViewModel : ObservableObject, IDisposable
{
    private readonly ITidyEngine _engine;
    private readonly IPathProbe _probe;
    private readonly IClipboardService _clipboard;
    private readonly MutationGate _gate;
    private readonly Feedback _feedback;
    private readonly TimeProvider _time;

    /// <summary>
    /// Each counter is bumped when a newer read starts or the current one is abandoned. An awaited
    /// read keeps the value it took and writes its answer only if the counter still holds that
    /// value. Example: a journal read takes generation 4 and the user refreshes again, making it 5;
    /// when the first read returns, 4 is not 5, so it leaves the list alone.
    /// </summary>
    private int _refreshGeneration;
    private int _detailGeneration;
    private int _preflightGeneration;
    /// <summary>
    /// The cancellation source of the undo or recovery now running, or null when none runs. Stop
    /// and Dispose cancel through it, and the method that owns the run clears it in its finally
    /// block.
    /// </summary>
    private CancellationTokenSource? _run;
    /// <summary>
    /// True only while ReplaceOperations swaps the list, so the SelectedOperation setter can tell a
    /// null that arrives during the swap from a deliberate one.
    /// </summary>
    private bool _replacingOperations;
    private bool _disposed;

    private HistoryState _state = HistoryState.Loading;
    private string? _statusDetail;
    private string? _journalPath;
    private IReadOnlyList<OperationViewModel> _operations = [];
    private OperationViewModel? _selectedOperation;
    private OperationDetailViewModel? _detail;
    private bool _isLoadingDetail;
    private bool _needsRecovery;
    private RecoveryResultViewModel? _recovery;
    private bool _isRecovering;
    private bool _isConfirmingUndo;
    private UndoPreflightViewModel? _preflight;
    private bool _isUndoing;
    private bool _isStopping;
    private RunResultViewModel? _undoResult;
    /// <summary>
    /// The operation ID the undo result belongs to, captured when the undo starts. Detail is
    /// rebuilt as a new object by the refresh that follows, so only the ID stays comparable.
    /// </summary>
    private string? _undoResultOperationId;
    private string _progressText = string.Empty;
    private double _progressValue;
    private bool _isProgressIndeterminate = true;
    private string? _notice;

    // Awaitable handles on the last background steps, so a caller waits on the operation rather than
    // on the clock.
    private Task _latestRefresh = Task.CompletedTask;
    private Task _detailLoad = Task.CompletedTask;

    public HistoryViewModel(
        ITidyEngine engine,
        IPathProbe probe,
        IClipboardService clipboard,
        MutationGate gate,
        Feedback feedback,
        TimeProvider time)
    {
        // Every dependency is required; a null fails here rather than at the first command.
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(probe);
        ArgumentNullException.ThrowIfNull(clipboard);
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(feedback);
        ArgumentNullException.ThrowIfNull(time);
        _engine = engine;
        _probe = probe;
        _clipboard = clipboard;
        _gate = gate;
        _feedback = feedback;
        _time = time;

        // A predicate is evaluated again only when RefreshCommands runs, so every setter whose
        // property a predicate reads calls RefreshCommands. Fire starts the async methods, and
        // each method turns its own faults into a notice or a result.
        RefreshCommand = new RelayCommand(() => Fire(RefreshAsync()), () => !IsUndoing && !IsRecovering);
        // While a new selection's details load, Detail still holds the previous operation's
        // details, so Undo is refused then. OpenUndoAsync repeats these checks for callers that
        // bypass the command.
        UndoCommand = new RelayCommand(() => Fire(OpenUndoAsync()), () =>
            Detail?.CanUndo == true && !_gate.IsBusy && !IsConfirmingUndo && !IsLoadingDetail);
        // Preflight stays null while the preflight is being built, which keeps Confirm disabled
        // until the disk check has finished and allows confirming.
        ConfirmUndoCommand = new RelayCommand(() => Fire(UndoAsync()), () =>
            IsConfirmingUndo && Preflight is { CanConfirm: true } && !_gate.IsBusy);
        CancelUndoCommand = new RelayCommand(CancelUndo, () => IsConfirmingUndo);
        // Stop is offered only during a run, and only once per run.
        StopCommand = new RelayCommand(Stop, () => (IsUndoing || IsRecovering) && !IsStopping);
        RecoverCommand = new RelayCommand(() => Fire(RecoverAsync()), () => NeedsRecovery && !_gate.IsBusy);
        CopyOperationIdCommand = new RelayCommand(CopyOperationId, () => Detail is not null);
        DismissRecoveryResultCommand = new RelayCommand(() => Recovery = null);
        DismissNoticeCommand = new RelayCommand(() => Notice = null);

        // The gate is shared, so another activity taking or releasing it changes what the
        // predicates return here. Re-evaluating on every gate change keeps Undo, Confirm and
        // Recover in step.
        _gate.PropertyChanged += OnGateChanged;
    }

    // -- State -----------------------------------------------------------

    public HistoryState State
    {
        get => _state;

        private set => SetProperty(ref _state, value);
    }

    public string? StatusDetail
    {
        get => _statusDetail;

        private set => SetProperty(ref _statusDetail, value);
    }

    /// <summary>Where the journal lives, so nobody has to go looking for the file to read it.</summary>
    public string? JournalPath
    {
        get => _journalPath;

        private set => SetProperty(ref _journalPath, value);
    }

    /// <summary>The journal keeps the newest hundred operations and drops older ones in favour
    /// of new ones. Stated here so a missing operation is not a mystery and nobody relies on
    /// it.</summary>
    public static string JournalLimitNote =>
        "Tidy's journal keeps the most recent 100 operations. Older ones are removed when a new one starts, and " +
        "can no longer be undone.";

    public IReadOnlyList<OperationViewModel> Operations
    {
        get => _operations;

        private set => SetProperty(ref _operations, value);
    }

    public OperationViewModel? SelectedOperation
    {
        get => _selectedOperation;

        set
        {
            // A null assigned while ReplaceOperations swaps the list is dropped, so the old
            // selection and its detail stay until ReadJournalAsync chooses one from the new list.
            // ShowUnavailable assigns null after the swap has finished, so its null still clears.
            if (_replacingOperations && value is null)
            {
                return;
            }

            // SetProperty returns false for the same item, and then nothing is closed or reloaded.
            if (!SetProperty(ref _selectedOperation, value))
            {
                return;
            }

            // The preflight describes one operation's journal. An open confirmation for the
            // previous selection must close rather than travel with the window to another.
            if (IsConfirmingUndo)
            {
                // Bumping the preflight generation makes a preflight still being built discard its
                // answer when it returns.
                _preflightGeneration++;
                IsConfirmingUndo = false;
                Preflight = null;
            }

            // The task is kept so ReadJournalAsync and PrepareUndoAsync can await the details of
            // the selection they just made.
            _detailLoad = value is null ? ClearDetail() : LoadDetailAsync(value);
            RefreshCommands();
        }
    }

    public OperationDetailViewModel? Detail
    {
        get => _detail;

        private set
        {
            if (!SetProperty(ref _detail, value))
            {
                return;
            }

            // A preflight describes one operation's journal, so it does not travel with the
            // details region to a different operation.
            if (IsConfirmingUndo)
            {
                _preflightGeneration++;
                IsConfirmingUndo = false;
                Preflight = null;
            }

            // ShowsUndoResult compares the result's operation ID with Detail's, so it has to be
            // raised whenever Detail changes.
            OnPropertyChanged(nameof(ShowsUndoResult));
            OnUndoAvailabilityChanged();
            RefreshCommands();
        }
    }

    public bool IsLoadingDetail
    {
        get => _isLoadingDetail;

        private set
        {
            if (SetProperty(ref _isLoadingDetail, value))
            {
                RefreshCommands();
            }
        }
    }

    public bool NeedsRecovery
    {
        get => _needsRecovery;

        private set
        {
            if (SetProperty(ref _needsRecovery, value))
            {
                // RecoveryNotice is derived from this flag and never set itself, so its change is
                // raised here.
                OnPropertyChanged(nameof(RecoveryNotice));
                RefreshCommands();
            }
        }
    }

    /// <summary>One honest sentence about the recovery offer, or nothing when there is no offer.</summary>
    public string? RecoveryNotice
    {
        get
        {
            if (!NeedsRecovery)
            {
                return null;
            }

            // Example: with one held operation, the sentence names its folder and start time; with
            // three, it says "during 3 operations". An empty match yields no notice even while
            // NeedsRecovery is still true.
            var held = Operations.Where(static operation => operation.NeedsRecovery).ToList();
            if (held.Count == 0)
            {
                return null;
            }

            var when = held.Count == 1
                ? $"while it was organising {held[0].FolderName} ({held[0].StartedText})"
                : $"during {held.Count} operations";
            return
                $"Tidy stopped unexpectedly {when}, for example because the computer lost power. Some files may " +
                "have moved and others not. Tidy can look at where each file really is and record it. Checking " +
                "moves no files.";
        }
    }

    public RecoveryResultViewModel? Recovery
    {
        get => _recovery;

        private set => SetProperty(ref _recovery, value);
    }

    public bool IsRecovering
    {
        get => _isRecovering;

        private set
        {
            if (SetProperty(ref _isRecovering, value))
            {
                // IsBusy is derived from this flag and IsUndoing, so it is raised by both setters.
                OnPropertyChanged(nameof(IsBusy));
                RefreshCommands();
            }
        }
    }

    public bool IsConfirmingUndo
    {
        get => _isConfirmingUndo;

        private set
        {
            if (SetProperty(ref _isConfirmingUndo, value))
            {
                OnUndoAvailabilityChanged();
                RefreshCommands();
            }
        }
    }

    public UndoPreflightViewModel? Preflight
    {
        get => _preflight;

        private set
        {
            if (SetProperty(ref _preflight, value))
            {
                RefreshCommands();
            }
        }
    }

    public bool IsUndoing
    {
        get => _isUndoing;

        private set
        {
            if (SetProperty(ref _isUndoing, value))
            {
                OnPropertyChanged(nameof(IsBusy));
                OnUndoAvailabilityChanged();
                RefreshCommands();
            }
        }
    }

    /// <summary>Either run — undoing or recovering.</summary>
    public bool IsBusy => IsUndoing || IsRecovering;

    /// <summary>The Undo affordance for the selected operation, if it can be undone at all.</summary>
    public bool ShowsUndoButton => Detail?.CanUndo == true && !IsConfirmingUndo && !IsUndoing;

    /// <summary>Why there is no Undo button — only when the selection cannot be undone at all.</summary>
    public bool ShowsUndoUnavailable
    {
        get
        {
            var detail = Detail;
            return detail is not null && !detail.CanUndo && !IsUndoing;
        }
    }

    public bool IsStopping
    {
        get => _isStopping;

        private set
        {
            if (SetProperty(ref _isStopping, value))
            {
                RefreshCommands();
            }
        }
    }

    public RunResultViewModel? UndoResult
    {
        get => _undoResult;

        private set
        {
            if (SetProperty(ref _undoResult, value))
            {
                OnPropertyChanged(nameof(ShowsUndoResult));
            }
        }
    }

    /// <summary>The result belongs to one operation's details and does not move to another.</summary>
    public bool ShowsUndoResult =>
        UndoResult is not null && Detail is not null && string.Equals(_undoResultOperationId, Detail.OperationId, StringComparison.Ordinal);

    public string ProgressText
    {
        get => _progressText;

        private set => SetProperty(ref _progressText, value);
    }

    public double ProgressValue
    {
        get => _progressValue;

        private set => SetProperty(ref _progressValue, value);
    }

    public bool IsProgressIndeterminate
    {
        get => _isProgressIndeterminate;

        private set => SetProperty(ref _isProgressIndeterminate, value);
    }

    /// <summary>One notice about an action in this window, shown instead of a modal dialog.</summary>
    public string? Notice
    {
        get => _notice;

        private set => SetProperty(ref _notice, value);
    }

    /// <summary>Stated next to every Undo control, not only where a conflict is found.</summary>
    public static string UndoCaveat =>
        "Tidy checks every file again just before moving it back, including whether it was changed, so it may " +
        "find conflicts that are not listed here. Undo is not guaranteed: Undo moves a file back only if it is " +
        "still the same, unchanged file and its original name is free. Anything else is a conflict: Tidy leaves " +
        "that file exactly where it is and says why.";

    public RelayCommand RefreshCommand
    {
        get;
    }

    public RelayCommand UndoCommand
    {
        get;
    }

    public RelayCommand ConfirmUndoCommand
    {
        get;
    }

    public RelayCommand CancelUndoCommand
    {
        get;
    }

    public RelayCommand StopCommand
    {
        get;
    }

    public RelayCommand RecoverCommand
    {
        get;
    }

    public RelayCommand CopyOperationIdCommand
    {
        get;
    }

    public RelayCommand DismissRecoveryResultCommand
    {
        get;
    }

    public RelayCommand DismissNoticeCommand
    {
        get;
    }

    // -- Reading the journal -------------------------------------------

    /// <summary>
    /// Reads the journal afresh, keeping the selection when the operation still exists and
    /// otherwise selecting the newest.
    /// </summary>
    public Task RefreshAsync(string? select = null)
    {
        // After Dispose, no new journal read starts; the call throws instead.
        ObjectDisposedException.ThrowIf(_disposed, this);
        var task = ReadJournalAsync(select);
        // The task is published before it is returned, so PrepareUndoAsync can wait for whichever
        // refresh was started last, not only its own.
        _latestRefresh = task;
        return task;
    }

    private async Task ReadJournalAsync(string? select)
    {
        // Taking the generation first means any later refresh, including one started while this
        // read awaits, makes this one stale.
        var generation = ++_refreshGeneration;
        // Loading is shown only when nothing is listed, so refreshing a filled list keeps the old
        // entries visible until the new ones arrive.
        if (Operations.Count == 0)
        {
            State = HistoryState.Loading;
        }

        HistoryResult result;
        try
        {
            // The engine call runs on the thread pool, and the continuation comes back to the
            // captured context, where all the properties below are set. The limit of 100 matches
            // JournalLimitNote.
            result = await Task.Run(
                () => _engine.GetHistoryAsync(new HistoryRequest { Limit = Wording.JournalOperationLimit })).ConfigureAwait(true);
        }
        catch (Exception fault) when (fault is not OutOfMemoryException)
        {
            // The message is made safe to display exactly once, here.
            if (generation == _refreshGeneration)
            {
                ShowUnavailable(DisplayText.Reveal($"{fault.GetType().Name}: {fault.Message}"));
            }

            return;
        }

        // A newer refresh has started; its answer, not this one, decides the list.
        if (generation != _refreshGeneration)
        {
            return;
        }

        // The path is set before the status is judged, so it shows even when the journal is
        // missing or unreadable.
        JournalPath = DisplayText.Reveal(result.JournalPath);
        var format = Format;
        // An explicit select wins over the current selection. The ID is carried, not the object,
        // because every refresh builds new OperationViewModel objects.
        var selectedId = select ?? SelectedOperation?.OperationId;
        switch (result.Status)
        {
            case JournalStatus.Ok:
                var shown = new List<OperationViewModel>();
                // Every entry of one refresh is formatted with the same ValueFormat, taken once
                // above.
                shown.AddRange(result.Operations.Select(record => new OperationViewModel(record, format)));

                ReplaceOperations(shown.AsReadOnly());
                StatusDetail = null;
                // A readable journal with no operations is shown as empty, not as available.
                State = Operations.Count == 0 ? HistoryState.Empty : HistoryState.List;
                break;

            case JournalStatus.NotFound:
                // A missing journal counts as empty, and the engine's status detail is kept as the
                // explanation.
                ReplaceOperations([]);
                StatusDetail = DisplayText.Reveal(result.StatusDetail);
                State = HistoryState.Empty;
                break;

            default:
                // A journal that cannot be read is not shown as empty: saying "nothing here"
                // when there is something would invite a second mistake.
                ShowUnavailable(DisplayText.Reveal(result.StatusDetail) ?? "The journal could not be read.");
                // ShowUnavailable has already cleared NeedsRecovery and the selection, so the
                // steps below must not run.
                return;
        }

        // RecoveryNotice is raised even when NeedsRecovery keeps its value, because the held
        // operations' folder, start time or count may differ in the new list.
        NeedsRecovery = Operations.Any(static operation => operation.NeedsRecovery);
        OnPropertyChanged(nameof(RecoveryNotice));

        // Example: the selection was B and the fresh list is A, C. B is gone, so A, the first
        // entry, is chosen. An empty list chooses null, which clears the detail.
        var chosen = Operations.FirstOrDefault(operation => operation.OperationId == selectedId)
            ?? (Operations.Count > 0 ? Operations[0] : null);
        SelectedOperation = chosen;
        // Awaiting the detail load lets a caller of RefreshAsync rely on Detail matching the
        // selection. When the setter returned early, this is the earlier load, normally already
        // settled.
        await _detailLoad.ConfigureAwait(true);
    }

    private void ReplaceOperations(IReadOnlyList<OperationViewModel> operations)
    {
        // The finally resets the flag even if a handler raised by the Operations change throws, so
        // later null selections are not ignored for good.
        _replacingOperations = true;
        try
        {
            Operations = operations;
        }
        finally
        {
            _replacingOperations = false;
        }
    }

    private void ShowUnavailable(string? detail)
    {
        ReplaceOperations([]);
        StatusDetail = detail;
        State = HistoryState.Unavailable;
        // With no list to judge, no recovery can be offered.
        NeedsRecovery = false;

        // The previous operation may no longer be listed. The window must say the journal is
        // unavailable rather than continuing to offer that vanished operation's actions.
        SelectedOperation = null;
    }

    /// <summary>
    /// Nothing is selected to show. Clearing the detail abandons any read still in flight so a
    /// slow read can never write its answer into a window that has moved on.
    /// </summary>
    private Task ClearDetail()
    {
        // Bumping the generation makes any LoadDetailAsync still awaiting drop its answer.
        _detailGeneration++;
        Detail = null;
        IsLoadingDetail = false;
        return Task.CompletedTask;
    }

    private async Task LoadDetailAsync(OperationViewModel operation)
    {
        // IsLoadingDetail disables Undo until the details belonging to this operation are in
        // place.
        var generation = ++_detailGeneration;
        IsLoadingDetail = true;

        HistoryResult result;
        try
        {
            // The engine is asked for this one operation by ID, which returns its moves and
            // conflicts as well.
            result = await Task.Run(() =>
                _engine.GetHistoryAsync(new HistoryRequest { OperationId = operation.OperationId })).ConfigureAwait(true);
        }
        catch (Exception fault) when (fault is not OutOfMemoryException)
        {
            if (generation == _detailGeneration)
            {
                IsLoadingDetail = false;

                // What the listing already held still shows; only the remainder is missing.
                Detail = new OperationDetailViewModel(operation.Record, Format);
                ShowNotice(DisplayText.Reveal($"The operation's moves could not be read: {fault.Message}"));
            }

            return;
        }

        // The selection moved on, or was cleared, while the read was running.
        if (generation != _detailGeneration)
        {
            return;
        }

        IsLoadingDetail = false;
        // Anything but exactly one available record, zero records for example, falls back to the
        // listing's record and raises a notice.
        if (result.Status == JournalStatus.Ok && result.Operations.Count == 1)
        {
            Detail = new OperationDetailViewModel(result.Operations[0], Format);
        }
        else
        {
            Detail = new OperationDetailViewModel(operation.Record, Format);
            ShowNotice(DisplayText.Reveal(result.StatusDetail) ?? "The operation's moves could not be read.");
        }
    }

    // -- Undoing --------------------------------------------------------

    /// <summary>
    /// Reads the journal afresh, selects the given operation and opens its undo confirmation
    /// when it can be undone.
    /// </summary>
    public async Task PrepareUndoAsync(string operationId)
    {
        // Blank IDs are rejected before any journal read.
        ArgumentException.ThrowIfNullOrWhiteSpace(operationId);
        await RefreshAsync(operationId).ConfigureAwait(true);

        // A refresh started in the meantime settles before the selection is judged.
        while (_latestRefresh is { IsCompleted: false } pending)
        {
            await pending.ConfigureAwait(true);
        }

        // If the refresh that settled last chose another operation, the requested one is selected
        // again while it is still listed. When it is gone, nothing is opened below.
        if (!string.Equals(SelectedOperation?.OperationId, operationId, StringComparison.Ordinal))
        {
            var match = Operations.FirstOrDefault(operation => operation.OperationId == operationId);
            if (match is not null)
            {
                SelectedOperation = match;
            }
        }

        // The detail must belong to the requested operation and allow undo; otherwise the window
        // only shows the selection.
        await _detailLoad.ConfigureAwait(true);
        var detail = Detail;
        if (detail is { CanUndo: true } && string.Equals(detail.OperationId, operationId, StringComparison.Ordinal))
        {
            // OpenUndoAsync makes its own checks, so a busy gate or an open confirmation still
            // stops it here.
            await OpenUndoAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Asks what undoing this operation would really do, in reverse-plan order, and stops
    /// there. Nothing moves: the confirmation is the only way to start the undo.
    /// </summary>
    public async Task OpenUndoAsync()
    {
        var detail = Detail;
        // These are the same conditions as UndoCommand's predicate, checked again because this
        // method is public.
        if (detail is null || !detail.CanUndo || _gate.IsBusy || IsConfirmingUndo || IsLoadingDetail)
        {
            return;
        }

        // The new generation and an open confirmation with no preflight are set before the
        // off-thread read. Confirm stays disabled meanwhile, and a cancel or selection change made
        // in the meantime can be detected afterwards.
        var generation = ++_preflightGeneration;
        Preflight = null;
        IsConfirmingUndo = true;

        // The disk is read before the confirmation can be acted on, so Undo is never confirmed
        // against a stale preflight.
        var format = Format;
        UndoPreflightViewModel preflight;
        try
        {
            // Create reads the disk through the probe on the thread pool, using the format copied
            // above.
            preflight = await Task.Run(() => UndoPreflightViewModel.Create(
                detail.Record, _probe, format)).ConfigureAwait(true);
        }
        catch (Exception fault) when (fault is not OutOfMemoryException)
        {
            // A preflight that cannot be built is shown as cannot-be-read, never as empty info.
            var inconclusive = DisplayText.Reveal(
                $"Tidy could not look at the files in advance ({fault.Message}). It still checks each file when it " +
                "moves it back.");
            try
            {
                // The unchecked preflight is built from the journal alone and carries the
                // inconclusive sentence as its explanation.
                preflight = UndoPreflightViewModel.CreateUnchecked(detail.Record, format, inconclusive);
            }
            catch (Exception inner) when (inner is not OutOfMemoryException)
            {
                // The confirmation is closed only if it is still this call's; a cancelled or
                // replaced confirmation is left alone.
                if (generation == _preflightGeneration && IsConfirmingUndo)
                {
                    _preflightGeneration++;
                    IsConfirmingUndo = false;
                    Preflight = null;
                    ShowNotice(DisplayText.Reveal($"Tidy could not prepare the undo ({inner.Message}). Nothing was moved back."));
                }

                return;
            }
        }

        // CancelUndo, a selection change or a new Detail each bump the generation or close the
        // confirmation, so this preflight is no longer wanted.
        if (generation != _preflightGeneration || !IsConfirmingUndo)
        {
            return;
        }

        if (!ReferenceEquals(Detail, detail))
        {
            // Refresh or selection replaced the operation while the read was off-thread.
            // The old preflight describes a different object and must not travel to the new one.
            _preflightGeneration++;
            IsConfirmingUndo = false;
            Preflight = null;
            return;
        }

        Preflight = preflight;
        // Empty parts are skipped. Example: with no Note, the announcement is Title, Summary and
        // ConflictSummary separated by single spaces.
        _feedback.Announce(string.Join(
            " ",
            new[] { preflight.Title, preflight.Summary, preflight.Note, preflight.ConflictSummary }
                .Where(static part => !string.IsNullOrEmpty(part))));
    }

    private void CancelUndo()
    {
        if (IsConfirmingUndo)
        {
            // Bumping the generation makes a preflight still being built discard itself on return.
            _preflightGeneration++;
            IsConfirmingUndo = false;
            Preflight = null;
            _feedback.Announce("Nothing was moved back.");
        }
    }

    /// <summary>Moves the previewed files back and then shows the files as they stand now.</summary>
    public async Task UndoAsync()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Every condition is checked again because UndoAsync is public. A confirmation must be
        // open, its preflight must allow confirming, and it must describe the operation now shown.
        if (!IsConfirmingUndo || Preflight is not { CanConfirm: true } preflight || Detail is not { CanUndo: true } detail
            || !string.Equals(preflight.OperationId, detail.OperationId, StringComparison.Ordinal))
        {
            return;
        }

        // Only the moves the preflight found restorable are sent; all others are left where they
        // are.
        var request = new UndoRequest(detail.OperationId) { MoveIds = preflight.MoveIds };
        // The ID and folder are copied before anything awaits, since Detail may be replaced while
        // the undo runs.
        var operationId = detail.OperationId;
        var root = detail.Record.FolderPath;
        // The confirmation closes before the gate is tried, so a refused gate leaves no
        // confirmation whose preflight was already taken.
        IsConfirmingUndo = false;
        Preflight = null;

        // The gate is held for the whole run and released only in the finally below.
        if (!_gate.TryEnter(Activity.Undoing))
        {
            ShowNotice("Another change is running in this window. Nothing was moved back; try again when it has finished.");
            return;
        }

        // The using disposes the source after the finally below has cleared _run, so Stop no
        // longer reaches it.
        using var run = new CancellationTokenSource();
        _run = run;
        // Set once the engine call has returned, so any progress report still queued after that is
        // dropped.
        var finished = false;
        try
        {
            UndoResult = null;
            _undoResultOperationId = operationId;
            IsStopping = false;
            IsUndoing = true;
            ResetProgress("Starting to move files back…");
            _feedback.Announce("Moving files back. Tidy checks each file first.");

            // Progress<T> posts each report to the context captured here, so a report can arrive
            // after the run ends. It is shown only while this run is current, unfinished and not
            // stopping, which also keeps the stopping text from being overwritten.
            var progress = new Progress<TidyProgress>(report =>
            {
                if (ReferenceEquals(_run, run) && !finished && !IsStopping)
                {
                    ShowProgress(report);
                }
            });

            RunResultViewModel outcome;
            try
            {
                var result = await Task.Run(
                    () => _engine.UndoAsync(request, progress, run.Token)).ConfigureAwait(true);

                // The folder path lets the result describe the files relative to the organised
                // folder.
                outcome = RunResultViewModel.FromUndo(result, root, Format);
            }
            catch (Exception fault) when (fault is not OutOfMemoryException)
            {
                // A fault becomes a result to show, so the finally and the refresh still run
                // normally.
                outcome = RunResultViewModel.FromFault(fault, undo: true);
            }

            finished = true;
            UndoResult = outcome;
            _feedback.Announce(outcome.Announcement);
        }
        finally
        {
            // Runs whether the engine call returned or faulted, so the gate is always released and
            // the progress is cleared.
            _run = null;
            IsUndoing = false;
            IsStopping = false;
            ClearProgress();

            _gate.Exit();
        }

        // The journal is read again from disk and the selection follows the operation, unless
        // the window was disposed while the run went on.
        if (!_disposed)
        {
            await RefreshAsync(operationId).ConfigureAwait(true);
        }
    }

    /// <summary>Stops a running undo or recovery after the item it is on.</summary>
    public void Stop()
    {
        var run = _run;
        // Acts only on a live run, and only once per run.
        if (run is null || (!IsUndoing && !IsRecovering) || IsStopping)
        {
            return;
        }

        IsStopping = true;
        // Cancelling only signals the token. The engine call keeps running until it observes the
        // token, and the method that owns the run still ends it in its finally.
        run.Cancel();
        if (IsRecovering)
        {
            // Recovery moves no files, so there is nothing to be left behind — it simply checks no more.
            ProgressText = "Stopping after the current check…";
            _feedback.Announce("Stopping after the current check. Checking moves no files.");
            return;
        }

        // What was already moved back stays back, and Tidy says so.
        ProgressText = "Stopping after the current file…";
        _feedback.Announce("Stopping after the current file. Files already moved back stay back.");
    }

    /// <summary>
    /// Looks at the disk for operations whose run was interrupted, records what can be settled
    /// and then reads the journal again.
    /// </summary>
    public async Task RecoverAsync()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Recovery needs the same gate as undo, so the two never run at once.
        if (!_gate.TryEnter(Activity.Recovering))
        {
            ShowNotice("Another change is running in this window. Try again when it has finished.");
            return;
        }

        using var run = new CancellationTokenSource();
        _run = run;
        try
        {
            Recovery = null;
            IsRecovering = true;
            ResetProgress("Checking where the files of interrupted operations are…");
            _feedback.Announce("Checking interrupted operations. This moves no files.");

            RecoveryResultViewModel outcome;
            try
            {
                // The token is this run's, so Stop can cut recovery short.
                var result = await Task.Run(() => _engine.RecoverAsync(default, run.Token)).ConfigureAwait(true);
                outcome = RecoveryResultViewModel.From(result, Format);
            }
            catch (Exception fault) when (fault is not OutOfMemoryException)
            {
                outcome = RecoveryResultViewModel.FromFault(fault);
            }

            // A failed recovery is shown through the same result region as a finished one.
            Recovery = outcome;
            _feedback.Announce(outcome.Announcement);
        }
        finally
        {
            _run = null;
            IsRecovering = false;
            IsStopping = false;
            ClearProgress();

            _gate.Exit();
        }

        // Reading again after the gate is released shows the recorded states. With no select, the
        // current selection is kept while it is still listed. A window disposed meanwhile reads
        // nothing.
        if (!_disposed)
        {
            await RefreshAsync().ConfigureAwait(true);
        }
    }

    // -- Shell --------------------------------------------------------

    private void ShowNotice(string? text)
    {
        // Assigning the same text twice must still announce, so clear in between.
        Notice = null;
        // SetProperty raises nothing for an unchanged value, which is why the null comes first.
        Notice = text;
    }

    private void CopyOperationId()
    {
        var detail = Detail;
        if (detail is not null)
        {
            // TrySetText reports failure rather than throwing, and the false result marks the
            // transient message as an error.
            var copied = _clipboard.TrySetText(detail.OperationId);
            _feedback.ShowTransient(
                copied ? "Copied the operation ID." : "Could not copy: another program is using the clipboard. Try again.",
                !copied);
        }
    }

    /// <summary>
    /// Taken afresh on every read from the time provider. ReadJournalAsync and OpenUndoAsync copy
    /// it to a local so one piece of work uses one format.
    /// </summary>
    private ValueFormat Format => ValueFormat.Current(_time);

    private void ResetProgress(string text)
    {
        // The bar stays indeterminate until the first report that carries a fraction.
        ProgressValue = 0;
        IsProgressIndeterminate = true;
        ProgressText = text;
    }

    private void ClearProgress()
    {
        // The bar is left determinate at zero with no text, ready for the next ResetProgress.
        ProgressValue = 0;
        IsProgressIndeterminate = false;
        ProgressText = string.Empty;
    }

    private void ShowProgress(TidyProgress report)
    {
        // The text uses OrganizeViewModel's formatter, so both windows word progress alike.
        // Applying is false: undo and recovery never check a folder again for an apply.
        ProgressText = OrganizeViewModel.ProgressTextOf(report, applying: false, Format);
        // A report without a fraction makes the bar indeterminate and leaves the last value as it
        // was.
        if (report.Fraction is { } fraction)
        {
            IsProgressIndeterminate = false;
            ProgressValue = fraction;
        }
        else
        {
            IsProgressIndeterminate = true;
        }
    }

    private void OnUndoAvailabilityChanged()
    {
        OnPropertyChanged(nameof(ShowsUndoButton));
        OnPropertyChanged(nameof(ShowsUndoUnavailable));
    }

    private void OnGateChanged(object? sender, PropertyChangedEventArgs e) => RefreshCommands();

    private void RefreshCommands()
    {
        // The two dismiss commands have no predicate, so they are not refreshed here.
        RefreshCommand.NotifyCanExecuteChanged();
        UndoCommand.NotifyCanExecuteChanged();
        ConfirmUndoCommand.NotifyCanExecuteChanged();
        CancelUndoCommand.NotifyCanExecuteChanged();
        StopCommand.NotifyCanExecuteChanged();
        RecoverCommand.NotifyCanExecuteChanged();
        CopyOperationIdCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Carries a task to its end. The work it runs handles its own faults; the handling belongs
    /// where a fault can become a sentence rather than here.
    /// </summary>
    private static async void Fire(Task work) => await work.ConfigureAwait(true);

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set first, so RefreshAsync, UndoAsync and RecoverAsync throw from here on.
        _disposed = true;
        // The gate outlives this view model, so it must stop holding and refreshing it.
        _gate.PropertyChanged -= OnGateChanged;
        try
        {
            // Cancels any run in progress; that run's own finally still releases the gate and
            // clears its state.
            _run?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The run may already have finished and disposed its source.
        }
    }
}
