/*
 * Drives one folder-tidying screen through the states Start, Scanning, Review, Problem, Applying
 * and Results, and holds every value and command the view binds to. A scan sends the path and the
 * current options to the engine on a worker thread, then shows either a plan or a problem.
 * Applying can only start from the confirmation card. It takes the shared mutation gate, plans the
 * same folder again, and moves files only when the fresh plan's id equals the reviewed one. Each
 * scan and each apply is tracked by a run object, and whether that object is still the one held in
 * _scan or _apply decides whether its late progress or results may reach the screen. Every state
 * change asks all commands again whether they can run, and undo requests and history changes leave
 * through events.
 */
using System.ComponentModel;
using Tidy.Contracts;
using Tidy.Presentation.Formatting;
using Tidy.Presentation.Input;
using Tidy.Presentation.Mvvm;
using Tidy.Presentation.Services;

namespace Tidy.Presentation.ViewModels;

/// <summary>The whole organise journey, from choosing a folder to the results.</summary>
public sealed class OrganizeViewModel : ObservableObject, IDisposable
{
    /// <summary>The notice shown when the folder changed between the scan and the apply.</summary>
    internal const string StaleNotice =
        "The folder changed after you reviewed the plan, so Tidy did not move anything. "
        + "This is the plan for the folder as it is now: review it, then apply again.";

    /// <summary>The notice shown when the person stopped the work before any file moved.</summary>
    internal const string StoppedBeforeMovingNotice = "Stopped before anything was moved. Nothing was changed.";

    private readonly ITidyEngine _engine;
    private readonly IFolderPickerService _picker;
    private readonly IShellService _shell;
    /// <summary>
    /// The gate is shared with other operations in the window. An apply runs only after TryEnter
    /// succeeds, and the finally block of ApplyApprovedPlanAsync always exits it again.
    /// </summary>
    private readonly MutationGate _gate;
    private readonly Feedback _feedback;
    private readonly TimeProvider _time;

    /// <summary>
    /// This is the scan currently allowed to update the screen. Replacing it or setting it to null
    /// is how an older scan learns to drop whatever it returns.
    /// </summary>
    private ScanRun? _scan;
    /// <summary>
    /// This is set only while ApplyApprovedPlanAsync runs an apply. The apply's progress callback
    /// compares against it by identity.
    /// </summary>
    private ApplyRun? _apply;
    /// <summary>
    /// This is the full path last sent to a scan. Rescans, the picker's start folder and the
    /// approval all use it, because after a scan the box holds only the folder's last segment.
    /// </summary>
    private string? _scannedPath;
    /// <summary>
    /// On the Results screen, ExplorerTarget uses _resultSelection when a move succeeded and this
    /// root otherwise.
    /// </summary>
    private string? _resultRoot;
    private string? _resultSelection;
    private bool _disposed;

    /// <summary>
    /// Each command's condition matches a guard inside its handler, so the buttons and a direct
    /// call agree. No scan, browse or suggestion can start while an apply is running.
    /// </summary>
    public OrganizeViewModel(
        ITidyEngine engine,
        IFolderPickerService picker,
        IShellService shell,
        IKnownFolders knownFolders,
        MutationGate gate,
        Feedback feedback,
        TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(picker);
        ArgumentNullException.ThrowIfNull(shell);
        ArgumentNullException.ThrowIfNull(knownFolders);
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(feedback);
        ArgumentNullException.ThrowIfNull(time);

        _engine = engine;
        _picker = picker;
        _shell = shell;
        _gate = gate;
        _feedback = feedback;
        _time = time;

        Suggestions = knownFolders.Suggestions;
        // The box starts on Downloads when the system knows where it is, otherwise empty. The
        // field is written directly, so no change notifications fire during construction.
        _folderText = knownFolders.Downloads ?? string.Empty;
        DownloadsFolder = knownFolders.Downloads;

        ScanCommand = new RelayCommand(() => Fire(ScanTypedFolderAsync()), () => !IsApplying);
        BrowseCommand = new RelayCommand(() => Fire(BrowseAsync()), () => !IsApplying);
        ScanSuggestionCommand = new RelayCommand<KnownFolder>(
            folder => Fire(ScanTextAsync(folder.Path, exact: true)),
            folder => folder is not null && !IsApplying);
        RescanCommand = new RelayCommand(() => Fire(RescanAsync()), () => _scannedPath is not null && !IsApplying);
        // During a scan, Stop stays available until the scan ends. During an apply, it can be
        // pressed only once, because IsStopping then turns it off.
        StopCommand = new RelayCommand(Stop, () => IsScanning || (IsApplying && !IsStopping));
        // Apply only opens the card, and ConfirmApplyCommand is what starts the work. Both refuse
        // while the gate reports another change in progress.
        ApplyCommand = new RelayCommand(OpenConfirmation, () => State == OrganizeState.Review && (Plan?.HasReady ?? false) && !IsConfirming && !_gate.IsBusy);
        ConfirmApplyCommand = new RelayCommand(() => Fire(ApplyApprovedPlanAsync()), () => State == OrganizeState.Review && IsConfirming && !_gate.IsBusy);
        CancelConfirmCommand = new RelayCommand(CancelConfirmation, () => IsConfirming);
        ShowInExplorerCommand = new AsyncRelayCommand(ShowInExplorerAsync, () => ExplorerTarget is not null);
        UndoResultCommand = new RelayCommand(RequestUndo, () => State == OrganizeState.Results && (Result?.CanUndo ?? false) && !_gate.IsBusy);
        StartOverCommand = new RelayCommand(StartOver, () => State is OrganizeState.Review or OrganizeState.Problem or OrganizeState.Results && !IsApplying);
        DismissNoticeCommand = new RelayCommand(() => Notice = null);

        // Another operation can start or finish while this screen is shown, so the buttons are
        // asked again whenever the gate changes.
        _gate.PropertyChanged += OnGateChanged;
    }

    /// <summary>Raised when the person asks to undo the completed operation.</summary>
    public event EventHandler<string>? UndoRequested;

    /// <summary>Raised after a run that may have added an entry to the undo history.</summary>
    public event EventHandler? JournalChanged;

    // The folder ------------------------------------------------------------

    private string _folderText;

    /// <summary>The folder as it is being typed or picked. Not checked until it is scanned.</summary>
    public string FolderText
    {
        get => _folderText;
        set
        {
            // A null write is stored as an empty string, so the text is never null.
            if (SetProperty(ref _folderText, value ?? string.Empty))
            {
                // Editing the text means the earlier message no longer describes what is on screen.
                FolderError = null;
                // These two properties are computed from the text and raise nothing themselves, so
                // every change of the text raises them here.
                OnPropertyChanged(nameof(FolderReveal));
                OnPropertyChanged(nameof(FolderItemStatus));
            }
        }
    }

    /// <summary>
    /// A spelled-out account of hidden characters in the box, or <see langword="null"/> when there are none.
    /// </summary>
    public string? FolderReveal =>
        DisplayText.ContainsHidden(_folderText) ? $"This path contains hidden characters: {DisplayText.Reveal(_folderText)}" : null;

    private string? _folderError;

    /// <summary>What was wrong the last time the folder was entered or dropped, or <see langword="null"/>.</summary>
    public string? FolderError
    {
        get => _folderError;
        private set
        {
            if (SetProperty(ref _folderError, value))
            {
                // Both properties are computed from the error, so they are raised whenever it
                // changes.
                OnPropertyChanged(nameof(HasFolderError));
                OnPropertyChanged(nameof(FolderItemStatus));
            }
        }
    }

    /// <summary>True while the text box is showing why the typed path was refused.</summary>
    public bool HasFolderError => !string.IsNullOrEmpty(FolderError);

    /// <summary>What an accessibility tool reads for the path box, refusal or hidden characters.</summary>
    public string? FolderItemStatus => FolderError ?? FolderReveal;

    /// <summary>The quick picks, in the order they should be tried.</summary>
    public IReadOnlyList<KnownFolder> Suggestions { get; }

    /// <summary>True when any quick pick is present. Used to omit their heading entirely when there are none.</summary>
    public bool HasSuggestions => Suggestions.Count > 0;

    /// <summary>Downloads, when the system knows where it is.</summary>
    public string? DownloadsFolder { get; }

    // The options -----------------------------------------------------------

    private bool _includeHidden;

    /// <summary>Whether hidden and system items take part.</summary>
    public bool IncludeHidden
    {
        get => _includeHidden;
        set
        {
            if (SetProperty(ref _includeHidden, value))
            {
                OnOptionsChanged();
            }
        }
    }

    private bool _moveUnclassified;

    /// <summary>Whether the items with no recognisable type are moved as well or stay in the folder.</summary>
    public bool MoveUnclassified
    {
        get => _moveUnclassified;
        set
        {
            if (SetProperty(ref _moveUnclassified, value))
            {
                OnOptionsChanged();
            }
        }
    }

    private bool _renameOnCollision;

    /// <summary>
    /// Whether two files that would share a destination name keep both, the later one renamed.
    /// </summary>
    public bool RenameOnCollision
    {
        get => _renameOnCollision;
        set
        {
            if (SetProperty(ref _renameOnCollision, value))
            {
                // SkipOnCollision is computed as the inverse of this value, so it is raised here
                // for any view bound to it.
                OnPropertyChanged(nameof(SkipOnCollision));
                OnOptionsChanged();
            }
        }
    }

    /// <summary>The other answer to two files claiming one name: leave the second where it is.</summary>
    public bool SkipOnCollision
    {
        get => !_renameOnCollision;
        set
        {
            // Writing false is ignored; the pair only changes back through RenameOnCollision. An
            // option button being unchecked therefore cannot undo the choice made on its partner.
            if (value)
            {
                RenameOnCollision = false;
            }
        }
    }

    /// <summary>The options the next scan uses.</summary>
    public TidyOptions CurrentOptions => new()
    {
        IncludeHidden = IncludeHidden,
        MoveUnclassified = MoveUnclassified,
        OnCollision = RenameOnCollision ? CollisionPolicy.RenameWithSuffix : CollisionPolicy.Skip,
    };

    /// <summary>True when the options may be changed, which is whenever nothing is being moved.</summary>
    public bool CanChangeOptions => !IsApplying;

    // Where the screen is -----------------------------------------------------

    private OrganizeState _state;

    public OrganizeState State
    {
        get => _state;
        private set
        {
            if (SetProperty(ref _state, value))
            {
                // These properties are all computed from _state and raise no notifications of
                // their own. Every state change therefore raises them here and re-asks the
                // commands.
                OnPropertyChanged(nameof(IsScanning));
                OnPropertyChanged(nameof(IsApplying));
                OnPropertyChanged(nameof(IsBusy));
                OnPropertyChanged(nameof(CanChangeOptions));
                OnPropertyChanged(nameof(ShowsProgress));
                OnPropertyChanged(nameof(ExplorerTarget));
                RefreshCommands();
            }
        }
    }

    public bool IsScanning => _state == OrganizeState.Scanning;

    public bool IsApplying => _state == OrganizeState.Applying;

    public bool IsBusy => IsScanning || IsApplying;

    /// <summary>True while anything is running; the progress panel is bound to this.</summary>
    public bool ShowsProgress => IsBusy;

    private string? _scanningFolder;

    /// <summary>The folder that is being scanned right now, for the progress panel.</summary>
    public string? ScanningFolder
    {
        get => _scanningFolder;
        private set => SetProperty(ref _scanningFolder, value);
    }

    private string _progressText = string.Empty;

    /// <summary>What the running work is doing, in words anyone can follow.</summary>
    public string ProgressText
    {
        get => _progressText;
        private set => SetProperty(ref _progressText, value);
    }

    private double _progressValue;

    /// <summary>The fraction reported with a total, 0 to 1; <see cref="IsProgressIndeterminate"/> covers the rest.</summary>
    public double ProgressValue
    {
        get => _progressValue;
        private set => SetProperty(ref _progressValue, value);
    }

    private bool _isProgressIndeterminate = true;

    public bool IsProgressIndeterminate
    {
        get => _isProgressIndeterminate;
        private set => SetProperty(ref _isProgressIndeterminate, value);
    }

    /// <summary>The plan the person is reviewing, or <see langword="null"/> outside <see cref="OrganizeState.Review"/>.</summary>
    private PlanViewModel? _plan;

    public PlanViewModel? Plan
    {
        get => _plan;
        private set
        {
            if (SetProperty(ref _plan, value))
            {
                // ExplorerTarget reads the plan's root while in Review, and ApplyCommand's
                // condition reads HasReady, so both are refreshed.
                OnPropertyChanged(nameof(ExplorerTarget));
                RefreshCommands();
            }
        }
    }

    /// <summary>True while the confirmation card is up; it holds the only path to the engine's apply.</summary>
    private bool _isConfirming;

    public bool IsConfirming
    {
        get => _isConfirming;
        private set
        {
            if (SetProperty(ref _isConfirming, value))
            {
                RefreshCommands();
            }
        }
    }

    /// <summary>Why the folder could not be scanned, or <see langword="null"/> unless the state is <see cref="OrganizeState.Problem"/>.</summary>
    private FolderProblemViewModel? _problem;

    public FolderProblemViewModel? Problem
    {
        get => _problem;
        private set => SetProperty(ref _problem, value);
    }

    /// <summary>The outcome of the last apply, or <see langword="null"/> outside <see cref="OrganizeState.Results"/>.</summary>
    private RunResultViewModel? _result;

    public RunResultViewModel? Result
    {
        get => _result;
        private set
        {
            if (SetProperty(ref _result, value))
            {
                // In Results, ExplorerTarget and the undo command both depend on the result.
                OnPropertyChanged(nameof(ExplorerTarget));
                RefreshCommands();
            }
        }
    }

    /// <summary>Where the running apply is.</summary>
    private ApplyStage _applyStage;

    public ApplyStage ApplyStage
    {
        get => _applyStage;
        private set
        {
            if (SetProperty(ref _applyStage, value))
            {
                // The panel heading is computed from the stage.
                OnPropertyChanged(nameof(ApplyingTitle));
            }
        }
    }

    /// <summary>The heading of the apply's progress panel: the second pass changes what is being checked.</summary>
    public string ApplyingTitle => ApplyStage == ApplyStage.CheckingFolder
        ? "Checking the folder…"
        : "Moving files…";

    private bool _isStopping;

    /// <summary>True once Stop has been pressed during the apply and before it has settled.</summary>
    public bool IsStopping
    {
        get => _isStopping;
        private set
        {
            // Stop's condition reads this value, so the button turns off as soon as one stop is
            // under way during an apply.
            if (SetProperty(ref _isStopping, value))
            {
                RefreshCommands();
            }
        }
    }

    /// <summary>A short message without a job of its own, such as "nothing was moved".</summary>
    private string? _notice;

    public string? Notice
    {
        get => _notice;
        private set => SetProperty(ref _notice, value);
    }

    private Tone _noticeTone = Tone.Info;

    public Tone NoticeTone
    {
        get => _noticeTone;
        private set => SetProperty(ref _noticeTone, value);
    }

    /// <summary>The path Show in File Explorer should open, or <see langword="null"/> when no button should be offered.</summary>
    public string? ExplorerTarget => State switch
    {
        OrganizeState.Review => Plan?.Plan.Root.Path,
        OrganizeState.Results => _resultSelection ?? _resultRoot,
        _ => null,
    };

    // Commands --------------------------------------------------------------

    public RelayCommand ScanCommand { get; }

    public RelayCommand BrowseCommand { get; }

    public RelayCommand<KnownFolder> ScanSuggestionCommand { get; }

    public RelayCommand RescanCommand { get; }

    public RelayCommand StopCommand { get; }

    public RelayCommand ApplyCommand { get; }

    public RelayCommand ConfirmApplyCommand { get; }

    public RelayCommand CancelConfirmCommand { get; }

    public AsyncRelayCommand ShowInExplorerCommand { get; }

    public RelayCommand UndoResultCommand { get; }

    public RelayCommand StartOverCommand { get; }

    public RelayCommand DismissNoticeCommand { get; }

    // Starting a scan -------------------------------------------------------

    /// <summary>Scans whatever is in the box; while the box still shows the scanned folder's name,
    /// that folder is scanned again.</summary>
    public Task ScanTypedFolderAsync() => _scannedPath is { } scanned && FolderText == PathText.LastSegment(scanned)
        ? ScanTextAsync(scanned, exact: true)
        : ScanTextAsync(FolderText, exact: false);

    /// <summary>
    /// Scans one dropped folder and explains the rest of a multi-drop.
    /// </summary>
    /// <remarks>
    /// Tidy organises one folder at a time, so dropping several of them is answered with the first
    /// and a notice that says so, rather than with an error. A drop with no usable path scans nothing.
    /// </remarks>
    public Task ScanDroppedAsync(IReadOnlyList<string> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);

        // Blank and whitespace-only entries are dropped before counting. Only the first remaining
        // entry is scanned.
        var usable = paths.Where(path => !string.IsNullOrWhiteSpace(path)).ToList();
        if (usable.Count == 0)
        {
            ShowNotice("Nothing that was dropped is a folder on disk.", Tone.Warning);
            return Task.CompletedTask;
        }

        // The scan starts before the multi-drop notice is set. ScanAsync clears Notice
        // synchronously before its first await, so a notice set afterwards survives. If the first
        // path does not parse, no scan starts, but the notice still explains the drop.
        var task = ScanTextAsync(usable[0], exact: true);
        if (usable.Count > 1)
        {
            ShowNotice(
                $"{usable.Count} items were dropped. Tidy organises one folder at a time, so it is "
                    + $"scanning the first: {DisplayText.Reveal(PathText.LastSegment(usable[0]), DisplayText.NameMaximumLength)}.",
                Tone.Info);
        }

        return task;
    }

    /// <summary>Scans what was typed, or exactly what was picked.</summary>
    /// <remarks>
    /// A parse problem is shown without scanning: a typo still gets an answer on the same screen,
    /// and nothing is walked until the text is a path the person can recognise.
    /// </remarks>
    public Task ScanTextAsync(string? text, bool exact)
    {
        // While files are moving, a scan request does nothing and completes at once.
        if (IsApplying)
        {
            return Task.CompletedTask;
        }

        // exact is true for picked, dropped and suggested folders and false for typed text.
        // Parsing alone decides whether the scan goes ahead.
        var parsed = FolderInput.Parse(text, exact);
        if (!parsed.IsValid)
        {
            // Keep what was typed, so the person still sees their text beside the complaint
            // rather than a box that jumped back to Downloads.
            FolderText = text ?? string.Empty;
            // Clearing the error first makes the setter raise a change even when the same error is
            // set twice in a row, so a repeated mistake is reported again.
            FolderError = null;
            FolderError = parsed.Error;
            return Task.CompletedTask;
        }

        return ScanAsync(parsed.Path);
    }

    /// <summary>Scans one folder into a plan. Moves nothing.</summary>
    public async Task ScanAsync(string path)
    {
        // The box shows the folder's last segment, or the whole path when there is none. The full
        // path is kept in _scannedPath for later use.
        FolderText = PathText.LastSegment(path) ?? path;
        FolderError = null;
        Notice = null;
        // A scan already in flight is cancelled, and its run is replaced next. Anything it returns
        // later is then refused by CompleteScan or by the identity check in the progress callback.
        _scan?.Cancel();

        using var run = new ScanRun();
        _scan = run;
        _scannedPath = path;
        State = OrganizeState.Scanning;
        ScanningFolder = FolderText;
        ResetProgress("Looking at the folder…");
        _feedback.Announce($"Scanning {FolderText}. Nothing will be moved.");

        // Progress captures the UI context when it is constructed here. Its callback therefore
        // runs on the UI thread, even though the engine reports from a worker.
        var progress = new Progress<TidyProgress>(report =>
        {
            // A scan that has been replaced or stopped must not write over what is shown now.
            if (ReferenceEquals(_scan, run))
            {
                ShowProgress(report);
            }
        });
        var request = new PlanRequest(path) { Options = CurrentOptions };

        PlanResult result;
        try
        {
            // Task.Run keeps the engine's work off the UI thread. Resuming on the captured context
            // lets the rest of the method set bound properties.
            result = await Task.Run(() => _engine.PlanAsync(request, progress, run.Token)).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (run.Token.IsCancellationRequested)
        {
            // This handler runs only when this run's own token was cancelled, by Stop, a newer
            // scan, StartOver or Dispose. Any other cancellation falls through to the next
            // handler. Stop and a newer scan speak for themselves, so only a scan still current
            // announces here.
            if (CompleteScan(run))
            {
                Announce("Scan stopped. Nothing was changed.", null, Tone.Info);
            }

            return;
        }
        catch (Exception defect) when (defect is not OutOfMemoryException)
        {
            // A failure from a scan that has since been replaced is ignored, so it cannot cover
            // the newer scan's screen.
            if (!CompleteScan(run))
            {
                return;
            }

            // No scan failure may leave the window without a next button.
            ShowProblem(FolderProblemViewModel.FromDefect(defect));
            return;
        }

        // A result from a replaced or stopped scan is dropped here, before anything on screen
        // changes.
        if (!CompleteScan(run))
        {
            return;
        }

        // A problem carries no plan, and a plan carries the status it was scanned under.
        if (result.Status != FolderStatus.Ok || result.Plan is null)
        {
            // A non-Ok status and a missing plan both lead to the Problem screen, never to Review.
            ShowProblem(FolderProblemViewModel.FromResult(result));
            return;
        }

        ShowPlan(PlanViewModel.Create(result.Plan, Format));
    }

    /// <summary>Scans the folder again with the options now on display.</summary>
    public Task RescanAsync()
    {
        // A rescan uses the last scanned path with CurrentOptions as they are now, not the options
        // of the earlier scan.
        var path = _scannedPath;
        return path is null || IsApplying ? Task.CompletedTask : ScanAsync(path);
    }

    /// <summary>Stops whatever is running, which is the scan or the apply.</summary>
    public void Stop()
    {
        if (State == OrganizeState.Scanning)
        {
            // Clearing _scan now is what makes the task for this run give up with nothing
            // shown, whenever it finally returns.
            if (_scan is { } run)
            {
                // _scan is cleared before cancelling, so when the scan's task finally returns,
                // CompleteScan reports it as superseded and nothing is shown.
                _scan = null;
                run.Cancel();
                ClearProgress();
                State = OrganizeState.Start;
                _feedback.Announce("Scan stopped. Nothing was changed.");
            }

            return;
        }

        // The !IsStopping test makes later presses do nothing while the first stop is settling.
        if (State == OrganizeState.Applying && _apply is { } applyRun && !IsStopping)
        {
            IsStopping = true;
            // The apply's progress callback ignores reports once IsStopping is true, so the
            // stopping text set next is not overwritten.
            applyRun.Cancel();

            // Only the move stage can have moved files, so the wording depends on the stage. While
            // the folder is still being checked, nothing has moved.
            if (ApplyStage == ApplyStage.Moving)
            {
                ProgressText = "Stopping after the current file…";
                _feedback.Announce("Stopping after the current file. Files already moved stay moved.");
            }
            else
            {
                ProgressText = "Stopping…";
                _feedback.Announce("Stopping. Nothing has been moved.");
            }
        }
    }

    // Showing a plan or a problem --------------------------------------------

    /// <summary>Marks the scan finished; False when it was superseded and its result must be dropped.</summary>
    private bool CompleteScan(ScanRun run)
    {
        // A scan is current only if it is still the run held in _scan. Clearing the field marks
        // the scan as finished.
        if (!ReferenceEquals(_scan, run))
        {
            return false;
        }

        _scan = null;
        return true;
    }

    private void ShowPlan(PlanViewModel plan, string? notice = null, Tone tone = Tone.Info)
    {
        // Showing a plan clears the problem, result and confirmation card, so ExplorerTarget and
        // the commands see one consistent screen. The state is set after Plan.
        ClearProgress();
        Problem = null;
        Result = null;
        IsConfirming = false;
        Plan = plan;
        State = OrganizeState.Review;
        Announce(plan.Announcement, notice, tone);
    }

    private void ShowProblem(FolderProblemViewModel problem, string? notice = null, Tone tone = Tone.Warning)
    {
        ClearProgress();
        // A problem screen never carries a plan, so Apply and ExplorerTarget both go quiet.
        Plan = null;
        IsConfirming = false;
        Problem = problem;
        State = OrganizeState.Problem;
        Announce(problem.Announcement, notice, tone);
    }

    /// <summary>Speaks either the announcement or a notice followed by it, one utterance.</summary>
    private void Announce(string announcement, string? notice, Tone tone)
    {
        // With no notice, only the announcement is spoken.
        if (notice is null)
        {
            _feedback.Announce(announcement);
            return;
        }

        // The notice is displayed without its own announcement, so a screen reader hears the
        // notice and the announcement together as one utterance.
        ShowNotice(notice, tone, announce: false);
        _feedback.Announce($"{notice} {announcement}");
    }

    private void OnOptionsChanged()
    {
        OnPropertyChanged(nameof(CurrentOptions));
        // Changing an option during a scan or in Review starts a new scan of the same path, which
        // replaces the one in flight. In Start, Problem or Results, the change only affects the
        // next scan.
        if (State is OrganizeState.Scanning or OrganizeState.Review && _scannedPath is { } path)
        {
            Fire(ScanAsync(path));
        }
    }

    // The confirmation card ---------------------------------------------

    /// <summary>Asks for confirmation; the card itself is what starts the work, so this moves nothing.</summary>
    private void OpenConfirmation()
    {
        // This repeats ApplyCommand's condition, so a direct call cannot open the card without a
        // plan that has ready moves, or while the gate is busy.
        if (State != OrganizeState.Review || Plan is not { HasReady: true } plan || _gate.IsBusy)
        {
            return;
        }

        Notice = null;
        IsConfirming = true;
        // The card's title and summary are spoken together when it opens.
        _feedback.Announce($"{plan.ConfirmTitle} {plan.ConfirmSummary}");
    }

    private void CancelConfirmation()
    {
        if (IsConfirming)
        {
            IsConfirming = false;
            _feedback.Announce("Nothing was moved. The plan is still shown for review.");
        }
    }

    // Applying --------------------------------------------------------------

    /// <summary>Applies the reviewed plan once the confirmation card has been accepted.</summary>
    public async Task ApplyApprovedPlanAsync()
    {
        // A disposed screen refuses to start an apply by throwing.
        ObjectDisposedException.ThrowIf(_disposed, this);

        // The card must be open and the plan must still have ready moves. Otherwise the call
        // quietly does nothing.
        if (State != OrganizeState.Review || !IsConfirming || Plan is not { HasReady: true } shown)
        {
            return;
        }

        // The approval is captured before the card closes, so later changes to Plan or
        // _scannedPath cannot alter what is checked and applied.
        var approval = new Approval(shown, _scannedPath ?? shown.Plan.Root.Path);
        IsConfirming = false;

        // If another change holds the gate, the card has already closed. The plan stays in Review
        // with a warning, and nothing is moved.
        if (!_gate.TryEnter(Activity.Applying))
        {
            ShowNotice("Another change is running in this window. Nothing was moved; apply again when it has finished.", Tone.Warning);
            return;
        }

        var run = new ApplyRun();
        _apply = run;
        try
        {
            await ApplyAsync(approval, run).ConfigureAwait(true);
        }
        catch (Exception defect) when (State == OrganizeState.Applying && defect is not OutOfMemoryException)
        {
            // This handles a fault that escaped ApplyAsync while the state was still Applying.
            // Finish stops late progress reports, the result screen shows the fault, and history
            // is told it may have changed.
            run.Finish();
            ShowResult(RunResultViewModel.FromFault(defect), approval.Plan.Root.Path, approval.Plan);
            JournalChanged?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            // Clearing _apply first makes any late progress callback fail its identity check. The
            // run is disposed only after that.
            _apply = null;
            run.Dispose();
            IsStopping = false;
            // Exit runs on every path the apply can take, including a return to review, a problem
            // or a stale plan.
            _gate.Exit();

            // If the state is still Applying here, no plan, problem or result was shown, for
            // example because showing the fault itself threw. The screen is then returned to Start
            // instead of being left busy.
            if (State == OrganizeState.Applying)
            {
                LeaveApplyingAfterDefect();
            }

            RefreshCommands();
        }
    }

    /// <summary>The reviewed plan and the folder as it was scanned, captured by the confirmation.</summary>
    private sealed class Approval(PlanViewModel shown, string requestedPath)
    {
        /// <summary>The view model of the reviewed scan, echoed back on a stale result.</summary>
        public PlanViewModel Shown { get; } = shown;

        public TidyPlan Plan { get; } = shown.Plan;

        /// <summary>
        /// The fresh scan must produce this exact id before anything is moved.
        /// </summary>
        public string PlanId { get; } = shown.PlanId;

        /// <summary>
        /// This is the scanned path, or the plan's root when no scanned path was held. It is the
        /// folder planned again during the apply.
        /// </summary>
        public string RequestedPath { get; } = requestedPath;
    }

    /// <summary>
    /// The one scan in flight, finished or abandoned.
    /// </summary>
    /// <remarks>
    /// Whichever of the task and <see cref="Stop"/> runs second finds <see langword="null"/>
    /// in the field and does nothing.
    /// </remarks>
    private sealed class ScanRun : IDisposable
    {
        private readonly CancellationTokenSource _cancellation = new();
        private bool _disposed;

        public CancellationToken Token => _cancellation.Token;

        /// <summary>
        /// Cancelling is skipped after Dispose, so a late cancel cannot reach a disposed token
        /// source.
        /// </summary>
        public void Cancel()
        {
            if (!_disposed)
            {
                _cancellation.Cancel();
            }
        }

        public void Dispose()
        {
            _disposed = true;
            _cancellation.Dispose();
        }
    }

    private async Task ApplyAsync(Approval approval, ApplyRun run)
    {
        // The root is captured once and used for the result and the Explorer target, whatever the
        // engine reports later.
        var root = approval.Plan.Root.Path;

        Notice = null;
        IsStopping = false;
        // The stage is set before the state, so ApplyingTitle reads "Checking the folder…" from
        // the moment the progress panel appears.
        ApplyStage = ApplyStage.CheckingFolder;
        ResetProgress("Checking that the folder has not changed since the scan…");
        State = OrganizeState.Applying;
        _feedback.Announce("Applying the plan. Tidy first checks that the folder has not changed since the scan.");

        // Reports are dropped once this run is no longer current, has finished, or is stopping.
        // Progress posts callbacks asynchronously, so some can arrive after the engine call has
        // returned.
        var progress = new Progress<TidyProgress>(report =>
        {
            if (ReferenceEquals(_apply, run) && !run.Finished && !IsStopping)
            {
                ShowProgress(report);
            }
        });

        PlanResult replanned;
        try
        {
            // The reviewed plan's own options are reused, so the second scan is made under the
            // same settings as the first and their ids can be compared.
            var request = new PlanRequest(approval.RequestedPath) { Options = approval.Plan.Options };
            replanned = await Task.Run(() => _engine.PlanAsync(request, progress, run.Token)).ConfigureAwait(true);
        }
        catch (Exception stopped) when (stopped is not OutOfMemoryException && run.Token.IsCancellationRequested)
        {
            // Once a stop was requested, any exception, not only a cancellation, counts as a stop
            // before moving. The reviewed plan returns with StoppedBeforeMovingNotice.
            ReturnToReview(approval.Shown, StoppedBeforeMovingNotice, Tone.Info);
            return;
        }
        catch (Exception defect) when (defect is not OutOfMemoryException)
        {
            // If the folder cannot be planned again, nothing has moved. The reviewed plan is shown
            // again with the reason, and hidden characters in the message are spelled out.
            ReturnToReview(approval.Shown, $"Tidy could not check the folder again, so it moved nothing. {DisplayText.Reveal(defect.Message)}", Tone.Warning);
            return;
        }

        if (run.Token.IsCancellationRequested)
        {
            // The engine can also return normally after a stop request. That case likewise returns
            // to review before any move starts.
            ReturnToReview(approval.Shown, StoppedBeforeMovingNotice, Tone.Info);
            return;
        }

        if (replanned.Status != FolderStatus.Ok || replanned.Plan is not { } fresh)
        {
            // A folder that can no longer be scanned goes to the Problem screen, with a notice
            // that nothing was moved.
            ShowProblem(
                FolderProblemViewModel.FromResult(replanned),
                "The folder can no longer be scanned, so Tidy moved nothing.");
            return;
        }

        // Plan ids are compared ordinally. Any difference shows the fresh plan with StaleNotice
        // and moves nothing, so the person has to review and confirm again.
        if (!string.Equals(fresh.PlanId, approval.PlanId, StringComparison.Ordinal))
        {
            ShowPlan(PlanViewModel.Create(fresh, Format), StaleNotice, Tone.Warning);
            return;
        }

        // From this point files may move, so ApplyingTitle and the wording Stop uses both switch.
        ApplyStage = ApplyStage.Moving;
        ResetProgress("Moving files…");

        ApplyResult applied;
        try
        {
            // The reviewed plan is sent together with its id, which was just found equal to the
            // fresh scan's id.
            var request = new ApplyRequest(approval.Plan, approval.PlanId);
            applied = await Task.Run(() => _engine.ApplyAsync(request, progress, run.Token)).ConfigureAwait(true);
        }
        catch (Exception defect) when (defect is not OutOfMemoryException)
        {
            // Any exception from the move stage, a cancellation included, is shown as a faulted
            // result rather than a return to review. History is told it may have changed.
            run.Finish();
            ShowResult(RunResultViewModel.FromFault(defect), root, approval.Plan);
            JournalChanged?.Invoke(this, EventArgs.Empty);
            return;
        }

        // Finish comes before the result is built, so queued progress reports cannot overwrite the
        // Results screen.
        run.Finish();
        RunResultViewModel result;
        try
        {
            // Building the result view is guarded too, so a failure there still reaches the
            // Results screen as a fault.
            result = RunResultViewModel.FromApply(applied, root, Format);
        }
        catch (Exception defect) when (defect is not OutOfMemoryException)
        {
            result = RunResultViewModel.FromFault(defect);
        }

        ShowResult(result, root, approval.Plan);
        // The run has finished one way or the other, so history is told it may hold a new entry.
        JournalChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ReturnToReview(PlanViewModel plan, string notice, Tone tone)
    {
        // ReturnToReview shows the plan exactly as it was before the apply, with its original view
        // model.
        ShowPlan(plan, notice, tone);
    }

    private void ShowResult(RunResultViewModel result, string root, TidyPlan plan)
    {
        ClearProgress();
        _resultRoot = root;
        // The Explorer target prefers the destination folder of the first successful move, matched
        // to the plan by MoveId and joined under the root. For a root of D:\Inbox\ and a folder of
        // Images, it becomes D:\Inbox\Images. With no successful move it stays null, and
        // ExplorerTarget falls back to the root.
        _resultSelection =
            result.Outcomes
                .Where(outcome => outcome.Outcome.State == MoveState.Succeeded)
                .Select(outcome => plan.Moves.FirstOrDefault(move => move.MoveId == outcome.Outcome.MoveId)?.DestinationFolder)
                .Where(folder => folder is not null)
                .Select(folder => $"{root.TrimEnd('\\')}\\{folder!}")
                .FirstOrDefault();
        IsConfirming = false;
        Plan = null;
        Result = result;
        State = OrganizeState.Results;
        // The two fields set above raise nothing themselves, so ExplorerTarget is raised again
        // explicitly.
        OnPropertyChanged(nameof(ExplorerTarget));
        _feedback.Announce(result.Announcement);
    }

    // Browsing --------------------------------------------------------------

    private Task BrowseAsync()
    {
        // The picker opens at the last scanned folder, else at the box's text when that parses to
        // a path, else at Downloads.
        var start = _scannedPath ?? FolderInput.Parse(FolderText, exact: false).Path ?? DownloadsFolder;
        var picked = _picker.PickFolder(start);
        // A null answer means the picker was dismissed, and nothing is scanned.
        return picked is null ? Task.CompletedTask : ScanTextAsync(picked, exact: true);
    }

    // Showing what happened --------------------------------------------------

    private async Task ShowInExplorerAsync()
    {
        // The target is read once, so the path opened is the one that was checked.
        if (ExplorerTarget is not { } target)
        {
            return;
        }

        // A false answer from the shell becomes a short error message rather than an exception.
        if (!await _shell.ShowInExplorerAsync(target).ConfigureAwait(true))
        {
            _feedback.ShowTransient("Could not open File Explorer. The folder may have been moved or deleted.", isError: true);
        }
    }

    private void RequestUndo()
    {
        // This only raises the event with the operation id. The undo itself is carried out by
        // whoever handles UndoRequested.
        if (Result?.CanUndo == true && Result.OperationId is { } operationId)
        {
            UndoRequested?.Invoke(this, operationId);
        }
    }

    // Starting over ------------------------------------------------------

    private void StartOver()
    {
        // Files being moved cannot be abandoned, so StartOver does nothing during an apply.
        if (IsApplying)
        {
            return;
        }

        // Any scan still tracked is cancelled and forgotten, so whatever it returns later is
        // dropped by CompleteScan.
        _scan?.Cancel();
        _scan = null;
        IsConfirming = false;
        Plan = null;
        Problem = null;
        Result = null;
        Notice = null;
        ClearProgress();
        State = OrganizeState.Start;
        _feedback.Announce("Choose a folder to organise.");
    }

    private void ShowNotice(string text, Tone tone, bool announce = true)
    {
        // The tone is set before the text, so a view reacting to the new text already sees the
        // matching tone.
        NoticeTone = tone;
        Notice = text;

        if (announce)
        {
            _feedback.Announce(text);
        }
    }

    /// <summary>
    /// A new format is created on every use from the time provider, rather than being cached.
    /// </summary>
    private ValueFormat Format => ValueFormat.Current(_time);

    private void ResetProgress(string text)
    {
        // Work starts with an indeterminate bar, until a report arrives that carries a total.
        ProgressValue = 0;
        IsProgressIndeterminate = true;
        ProgressText = text;
    }

    private void ClearProgress()
    {
        // This is the idle state for every screen other than progress: no text, the bar at zero,
        // and no animation.
        ProgressValue = 0;
        IsProgressIndeterminate = false;
        ProgressText = string.Empty;
    }

    private void ShowProgress(TidyProgress report)
    {
        // IsApplying picks the wording, so the apply's second scan describes itself as checking
        // the folder again.
        ProgressText = ProgressTextOf(report, IsApplying, Format);

        // A report with a fraction makes the bar determinate; for example, 0.25 fills a quarter of
        // it.
        if (report.Fraction is { } fraction)
        {
            IsProgressIndeterminate = false;
            ProgressValue = fraction;
        }
        else
        {
            // Reports without a total stay indeterminate rather than sitting at zero.
            IsProgressIndeterminate = true;
        }
    }

    /// <summary>A full phrase for a progress report, in words that say what is being done.</summary>
    internal static string ProgressTextOf(TidyProgress report, bool applying, ValueFormat format)
    {
        ArgumentNullException.ThrowIfNull(report);

        var item = DisplayText.Reveal(report.CurrentItem, DisplayText.NameMaximumLength);
        // The shown count is one past Completed and capped at Total. Completed 4 of 10 reads "5 of
        // 10", and Completed 10 of 10 reads "10 of 10", not 11. Without a total, the count is
        // empty.
        var count = report.Total is { } total
            ? format.Number(Math.Min(report.Completed + 1, total)) + " of " + format.Number(total)
            : string.Empty;

        // Arms are tried in order, so a finished analysis is described as putting the plan
        // together before any arm that names an item can match.
        return report.Stage switch
        {
            TidyStage.Scanning => applying
                ? "Checking the folder again: listing its items…"
                : "Listing the items in the folder…",
            TidyStage.Planning when report.Total is { } expected && report.Completed >= expected => applying
                ? "Checking the folder again: comparing with the plan…"
                : "Putting the plan together…",
            TidyStage.Planning when item is not null => $"{(applying ? "Checking the folder again" : "Checking files")} · {count} · {item}",
            TidyStage.Planning => applying ? "Checking the folder again…" : "Checking files…",
            // An apply's recovery stage repairs an interrupted earlier run before this run has
            // moved anything, so it has to be worded on its own.
            TidyStage.Recovering => "Checking an interrupted earlier operation first…",
            TidyStage.Applying when item is not null => $"Moving file {count} · {item}",
            TidyStage.Applying => "Moving files…",
            TidyStage.Undoing when item is not null => $"Moving back file {count} · {item}",
            TidyStage.Undoing => "Moving files back…",
            _ => "Working…",
        };
    }

    private void OnGateChanged(object? sender, PropertyChangedEventArgs e) => RefreshCommands();

    private void RefreshCommands()
    {
        // Every command with a condition is asked again. DismissNoticeCommand has no condition, so
        // it is not asked.
        ScanCommand.NotifyCanExecuteChanged();
        BrowseCommand.NotifyCanExecuteChanged();
        ScanSuggestionCommand.NotifyCanExecuteChanged();
        RescanCommand.NotifyCanExecuteChanged();
        StopCommand.NotifyCanExecuteChanged();
        ApplyCommand.NotifyCanExecuteChanged();
        ConfirmApplyCommand.NotifyCanExecuteChanged();
        CancelConfirmCommand.NotifyCanExecuteChanged();
        ShowInExplorerCommand.NotifyCanExecuteChanged();
        UndoResultCommand.NotifyCanExecuteChanged();
        StartOverCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// This lets synchronous command handlers start async work without waiting for it. The await
    /// resumes on the UI context, so any exception the task ends with is raised there.
    /// </summary>
    private static async void Fire(Task work) => await work.ConfigureAwait(true);

    /// <summary>
    /// The one apply in flight, finished or abandoned.
    /// </summary>
    /// <remarks>
    /// <see cref="CancellationTokenSource"/> throws <see cref="ObjectDisposedException"/> when it is
    /// cancelled after <see cref="Dispose"/>, so cancelling is skipped once the run is disposed.
    /// </remarks>
    private sealed class ApplyRun : IDisposable
    {
        private readonly CancellationTokenSource _cancellation = new();
        private bool _disposed;

        public CancellationToken Token => _cancellation.Token;

        /// <summary>
        /// Once true, the apply's progress callback ignores any further reports.
        /// </summary>
        public bool Finished { get; private set; }

        public void Finish()
        {
            Finished = true;
        }

        public void Cancel()
        {
            // Cancelling is skipped once the run is disposed, which can happen when Dispose or
            // Stop comes after the apply's finally block.
            if (!_disposed)
            {
                _cancellation.Cancel();
            }
        }

        public void Dispose()
        {
            _disposed = true;
            _cancellation.Dispose();
        }
    }

    private void LeaveApplyingAfterDefect()
    {
        // The screen returns to Start with nothing left from the failed run, and history is told
        // it may have changed, because files may have moved.
        ClearProgress();
        IsConfirming = false;
        Plan = null;
        Result = null;
        State = OrganizeState.Start;
        _feedback.Announce("Tidy ran into an unexpected problem while moving files. History shows what was moved.");
        JournalChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Cancels the scan and the apply, if any.</summary>
    public void Dispose()
    {
        // A second Dispose does nothing.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // The gate outlives this view model, so it must stop holding and refreshing it.
        _gate.PropertyChanged -= OnGateChanged;
        _scan?.Cancel();
        _scan = null;
        // The apply's run itself is disposed by the finally block of ApplyApprovedPlanAsync once
        // the cancelled work settles.
        _apply?.Cancel();
    }
}
