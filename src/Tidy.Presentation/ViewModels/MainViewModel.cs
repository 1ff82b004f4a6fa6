/*
 * Creates the two page view models around one shared Feedback and one MutationGate, so both pages
 * report in the same notice area and a write on either page blocks the other. It passes events
 * between the pages: a journal change in Organize refreshes History, and an undo request switches
 * to History and opens the preview there. It re-raises Gate and History changes as its own
 * properties, so the window binds to a single object. InitializeAsync runs after construction, and
 * Dispose tears the pages down once.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Tidy.Contracts;
using Tidy.Presentation.Mvvm;
using Tidy.Presentation.Services;

namespace Tidy.Presentation.ViewModels;

/// <summary>The window's single shared state: one mutation gate, and at most one complete
/// organising flow — the desktop counterpart of the console's plan lock.</summary>
public sealed class MainViewModel : ObservableObject, IDisposable
{
    private Page _page;
    private bool _disposed;

    public MainViewModel(
        ITidyEngine engine,
        IFolderPickerService picker,
        IClipboardService clipboard,
        IShellService shell,
        IKnownFolders knownFolders,
        IPathProbe probe,
        TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(picker);
        ArgumentNullException.ThrowIfNull(clipboard);
        ArgumentNullException.ThrowIfNull(shell);
        ArgumentNullException.ThrowIfNull(knownFolders);
        ArgumentNullException.ThrowIfNull(probe);
        ArgumentNullException.ThrowIfNull(time);

        // Feedback and Gate are created before the pages because both pages receive these same
        // instances.
        Feedback = new Feedback(time);
        Gate = new MutationGate();
        Organize = new OrganizeViewModel(engine, picker, shell, knownFolders, Gate, Feedback, time);
        History = new HistoryViewModel(engine, probe, clipboard, Gate, Feedback, time);

        // Fire starts the refresh without awaiting it, so whatever raised the event is not held up
        // while History reloads. An apply that ends after Dispose refreshes nothing.
        Organize.JournalChanged += (_, _) =>
        {
            if (!_disposed)
            {
                Fire(History.RefreshAsync());
            }
        };
        // Undo is reachable from every surface that has history in it: a finished run
        // opens the same preview sheet that a history row does.
        Organize.UndoRequested += (_, operationId) =>
        {
            Page = Page.History;
            Fire(History.PrepareUndoAsync(operationId));
        };

        ShowOrganiseCommand = new RelayCommand(() => Page = Page.Organise);
        ShowHistoryCommand = new RelayCommand(() => Page = Page.History);
        // Enabled only while History reports an operation that needs recovery and no move is
        // running; the History and Gate handlers below re-query it.
        CheckInterruptedCommand = new RelayCommand(
            () =>
            {
                Page = Page.History;
                Fire(History.RecoverAsync());
            },
            () => History.NeedsRecovery && !Gate.IsBusy);

        History.PropertyChanged += OnHistoryPropertyChanged;
        // Any gate change can alter the busy flag, the busy wording and whether recovery can
        // start, so all three are re-announced together.
        Gate.PropertyChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(IsChanging));
            OnPropertyChanged(nameof(ChangingDescription));
            CheckInterruptedCommand.NotifyCanExecuteChanged();
        };
    }

    /// <summary>The ephemeral notice area every page shows, above its first heading.</summary>
    public Feedback Feedback { get; }

    /// <summary>The activities that move files — hosts bind to this so a second write is impossible, not
    /// merely discouraged.</summary>
    public MutationGate Gate { get; }

    public OrganizeViewModel Organize { get; }

    public HistoryViewModel History { get; }

    /// <summary>Which page is shown. Navigating does not disturb a scan, preview or undo preflight, so
    /// returning to Organise continues where the user was.</summary>
    public Page Page
    {
        get => _page;
        set
        {
            // SetProperty returns false when the page is unchanged, so choosing the current page
            // again neither re-raises the banner nor refreshes history.
            if (!SetProperty(ref _page, value))
            {
                return;
            }

            OnPropertyChanged(nameof(ShowsRecoveryBanner));
            // Entering History reloads its list, except while a History task is already running or
            // after Dispose.
            if (value == Page.History && !History.IsBusy && !_disposed)
            {
                Fire(History.RefreshAsync());
            }
        }
    }

    public bool IsChanging => Gate.IsBusy;

    /// <summary>
    /// Maps the gate's current activity to the busy sentence; any other value gives null.
    /// </summary>
    public string? ChangingDescription => Gate.Current switch
    {
        Activity.Applying => "Tidy is moving files.",
        Activity.Undoing => "Tidy is moving files back.",
        Activity.Recovering => "Tidy is checking an interrupted operation.",
        _ => null,
    };

    /// <summary>What to tell the user about an organise run Tidy found interrupted, wherever they are; null
    /// when none needs recovery.</summary>
    public string? RecoveryNotice => History.RecoveryNotice;

    /// <summary>True on the Organise page only: on History, the same operation is already in full view there.</summary>
    public bool ShowsRecoveryBanner => RecoveryNotice is not null && Page == Page.Organise;

    public RelayCommand ShowOrganiseCommand { get; }

    public RelayCommand ShowHistoryCommand { get; }

    public RelayCommand CheckInterruptedCommand { get; }

    /// <summary>Runs once the platform code-behind exists. A startup folder is scanned into a proposal to
    /// read, never a surprise write.</summary>
    public async Task InitializeAsync(StartupOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // History opens first so a run Tidy finds half-done is announced on the very first frame rather than
        // after it.
        await History.RefreshAsync().ConfigureAwait(true);

        var folder = options.Folder;
        // Scans only while Organize is still at Start, so work the user began during the history
        // refresh is not replaced.
        if (folder is not null && Organize.State == OrganizeState.Start)
        {
            await Organize.ScanTextAsync(folder, true).ConfigureAwait(true);
        }
    }

    /// <summary>The window-level Stop (Esc): asks whichever page is moving files to stop.</summary>
    public void RequestStop()
    {
        // Applying belongs to Organize, and undoing or recovering belongs to History; any other
        // activity makes Stop do nothing.
        switch (Gate.Current)
        {
            case Activity.Applying:
                Organize.Stop();
                break;

            case Activity.Undoing or Activity.Recovering:
                History.Stop();
                break;
        }
    }

    private void OnHistoryPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the two recovery properties feed this view model's derived state, so other History
        // changes are ignored.
        if (e.PropertyName is nameof(History.RecoveryNotice) or nameof(History.NeedsRecovery))
        {
            OnPropertyChanged(nameof(RecoveryNotice));
            OnPropertyChanged(nameof(ShowsRecoveryBanner));
            CheckInterruptedCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Lets synchronous callers start a task without waiting for it; because the method is async
    /// void, an exception from the task is rethrown on the captured context rather than returned to
    /// the caller.
    /// </summary>
    private static async void Fire(Task work)
    {
        await work.ConfigureAwait(true);
    }

    public void Dispose()
    {
        // Repeated calls return here, so the pages and Feedback are disposed only once; the flag
        // also stops the Page setter from starting refreshes afterwards.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        History.PropertyChanged -= OnHistoryPropertyChanged;
        Organize.Dispose();
        History.Dispose();
        Feedback.Dispose();
    }
}
