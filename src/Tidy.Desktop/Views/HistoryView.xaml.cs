/*
 * Rearranges the History grid between side-by-side and stacked layouts as the control's width
 * changes, and steers keyboard focus as the bound view model moves through undo, recovery and busy
 * states. The constructor wires the size and data-context events. OnDataContextChanged moves a
 * property-changed subscription to each new HistoryViewModel, and relevant property changes call
 * KeepFocus. KeepFocus queues a dispatcher callback that picks the first usable target in a fixed
 * priority order. FocusMainControl offers a simpler list-then-Refresh choice to outside callers.
 */
using System.Windows;
using System.Windows.Controls;
using Tidy.Desktop.Controls;
using System.Windows.Input;
using Tidy.Presentation.ViewModels;
using Tidy.Presentation.Mvvm;

namespace Tidy.Desktop.Views;

/// <summary>Hosts the History screen inside the shared Tidy shell.</summary>
public partial class HistoryView : UserControl
{
    internal const double StackedWidth = 900;
    internal const double CompactDetailWidth = 560;
    private HistoryViewModel? _viewModel;

    public HistoryView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        SizeChanged += (_, _) => UpdateResponsiveLayout();
        DetailPanel.SizeChanged += (_, _) =>
        {
            double width = DetailPanel.ActualWidth;
            // DetailPanel is compact only once it has a measured width above zero that is below
            // 560, so an unmeasured panel (width 0) stays non-compact.
            LayoutAssist.SetCompact(DetailPanel, width > 0 && width < CompactDetailWidth);
        };
    }

    /// <summary>
    /// Starts false, which matches the side-by-side sizes declared in XAML, so a first layout pass
    /// at 900 or wider changes nothing.
    /// </summary>
    internal bool IsStacked { get; private set; }

    internal void FocusMainControl()
    {
        if (OperationList.IsVisible && OperationList.Items.Count > 0)
        {
            // The selected item wins, else the first item. ContainerFromItem yields no ListBoxItem
            // for a row that has no generated container, and focus then falls to RefreshButton.
            if (OperationList.ItemContainerGenerator.ContainerFromItem(OperationList.SelectedItem ?? OperationList.Items[0])
                is ListBoxItem container)
            {
                Keyboard.Focus(container);
                return;
            }
        }
        Keyboard.Focus(RefreshButton);
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (_viewModel is not null)
        {
            // Unhooking the outgoing view model stops a replaced instance from moving focus on
            // this view.
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        _viewModel = e.NewValue as HistoryViewModel;
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        }
    }

    // Every undo transition arrives either as a check or undo state change or as a fresh
    // history state that drops the outgoing undo card. Reassert focus after each of those
    // so keyboard users keep a clear follow-up action.
    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(HistoryViewModel.IsConfirmingUndo)
                            or nameof(HistoryViewModel.Preflight)
                            or nameof(HistoryViewModel.IsUndoing)
                            or nameof(HistoryViewModel.IsRecovering)
                            or nameof(HistoryViewModel.IsStopping)
                            or nameof(HistoryViewModel.State)
                            or nameof(HistoryViewModel.NeedsRecovery)
                            or nameof(HistoryViewModel.Notice)
                            or nameof(HistoryViewModel.Recovery))
        {
            KeepFocus();
        }
    }

    /// <summary>
    /// Give a control focus to the best follow-up target after state changes.
    /// Only done when History already holds focus or focus is unowned, so keeping
    /// Home or navigating elsewhere during a background refresh is never dragged away.
    /// </summary>
    private void KeepFocus()
    {
        if (!(IsKeyboardFocusWithin || Keyboard.FocusedElement is null || Keyboard.FocusedElement is Window))
        {
            return;
        }
        // Run at Input priority so the visible button state has been laid out first.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            if (_viewModel is null || !IsVisible)
            {
                return;
            }
            if (_viewModel.IsConfirmingUndo)
            {
                if (_viewModel.Preflight is not null)
                {
                    // With a preflight result, Confirm is preferred and Cancel is the fallback.
                    // Without one the check is still running, so only CancelLookingButton applies.
                    _ = TryFocus(ConfirmUndoButton) || TryFocus(CancelUndoButton);
                    return;
                }
                TryFocus(CancelLookingButton);
                return;
            }
            // Already within History and on a still-valid control — leave it put.
            if (Keyboard.FocusedElement is UIElement existing && existing.IsVisible && existing.IsEnabled
                && IsAncestorOf(existing))
            {
                return;
            }
            // Fallback order is Stop while busy, then Undo, then the selected row, then Refresh. A
            // hidden or disabled control makes TryFocus return false, so the chain moves on.
            if ((_viewModel.IsBusy && TryFocus(HistoryStopButton))
                || TryFocus(UndoButton)
                || FocusSelectedOperation()
                || TryFocus(RefreshButton))
            {
                return;
            }
        });
    }

    private bool FocusSelectedOperation()
    {
        if (!OperationList.IsVisible || OperationList.SelectedItem is null)
        {
            return false;
        }
        return OperationList.ItemContainerGenerator.ContainerFromItem(OperationList.SelectedItem)
            is ListBoxItem container && TryFocus(container);
    }

    private static bool TryFocus(UIElement element)
    {
        if (!element.IsVisible || !element.IsEnabled)
        {
            return false;
        }
        Keyboard.Focus(element);
        // Reports whether focus actually landed rather than assuming the call succeeded, which
        // lets callers chain alternatives with ||.
        return element.IsKeyboardFocused;
    }

    private void UpdateResponsiveLayout()
    {
        double width = ActualWidth;
        if (width <= 0)
        {
            return;
        }

        bool stacked = width < StackedWidth;
        // Only crossing the 900 threshold touches the grid. For example, a resize from 1000 to 950
        // keeps IsStacked false and returns here.
        if (stacked == IsStacked)
        {
            return;
        }

        IsStacked = stacked;
        // When stacked, the list fills column 0 and the 28-wide gap column becomes a 24-high gap
        // row. The detail column collapses, DetailPanel moves to row 2 of column 0, and the list's
        // height cap drops from 640 to 320.
        ListColumn.Width = stacked ? new GridLength(1, GridUnitType.Star) : new GridLength(380);
        ListGapColumn.Width = stacked ? new GridLength(0) : new GridLength(28);
        DetailColumn.Width = stacked ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        ListGapRow.Height = stacked ? new GridLength(24) : new GridLength(0);
        OperationList.MaxHeight = stacked ? 320 : 640;
        Grid.SetRow(DetailPanel, stacked ? 2 : 0);
        Grid.SetColumn(DetailPanel, stacked ? 0 : 2);
    }
}
