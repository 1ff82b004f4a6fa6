/*
 * Keeps keyboard focus and scrolling in step with the OrganizeViewModel, and rearranges the folder
 * row to suit the window width. The view tracks its DataContext so it only listens to
 * PropertyChanged on the current view model. Changes to State, IsConfirming, IsBusy, Notice or
 * IsStopping queue one deferred focus pass that picks the right control for the step. A new Plan
 * or Result resets the scroll position instead. Every size change re-checks the narrow and compact
 * widths independently, so the two arrangements can switch at different widths.
 */
using System.Windows;
using System.Windows.Input;

namespace Tidy.Desktop.Views;

using System.Windows.Controls;
using Tidy.Desktop.Controls;
using Tidy.Presentation.ViewModels;

/// <summary>The single screen that walks through choosing a folder, previewing, confirming and then
/// reviewing the outcome. This view only projects the view model and moves keyboard focus to the
/// control the current step expects.</summary>
public partial class OrganizeView : UserControl
{
    // Below the narrow width the folder field and its buttons stack instead of sitting side by side;
    // below the compact width the content grid switches to its compact arrangement.
    internal const double NarrowWidth = 600;
    internal const double CompactWidth = 720;

    /// <summary>
    /// The view model this view is subscribed to; null when the DataContext is not an
    /// OrganizeViewModel, which makes the deferred focus pass return early.
    /// </summary>
    private OrganizeViewModel? _viewModel;

    // Whether the stacked question arrangement is currently applied, so the grid is only rearranged
    // when the width crosses the threshold.
    internal bool IsNarrow { get; private set; }

    public OrganizeView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        // ActualWidth is still zero before the first layout, so UpdateResponsiveLayout ignores
        // that case and waits for a real size.
        SizeChanged += (_, _) => UpdateResponsiveLayout();
    }

    /// <summary>Puts keyboard focus on the control the current step expects. Called when the window
    /// activates or the tab becomes visible — without this the arrow keys, Return and the number
    /// shortcuts belong to whatever last had focus, which in WPF defaults to the window itself.</summary>
    internal void FocusMainControl()
    {
        // While the folder box accepts input it takes focus with its path selected, so the first
        // keystroke edits the path; otherwise the primary button takes focus.
        IInputElement target = FolderBox.IsEnabled ? FolderBox : PrimaryButton;
        Keyboard.Focus(target);
        if (ReferenceEquals(target, FolderBox))
        {
            FolderBox.SelectAll();
        }
    }

    /// <summary>Puts keyboard focus on the folder box, selecting its path, when that box is offered.
    /// True when there was a box to focus; otherwise the caller focuses the step's own control.</summary>
    internal bool FocusFolderBox()
    {
        if (!FolderBox.IsEnabled)
        {
            return false;
        }

        Keyboard.Focus(FolderBox);
        FolderBox.SelectAll();
        return true;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (_viewModel is not null)
        {
            // Unsubscribing first means a replaced view model no longer drives this view's focus
            // and scrolling, and its event no longer holds a reference to this view.
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }
        _viewModel = e.NewValue as OrganizeViewModel;
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        }
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(OrganizeViewModel.State):
            case nameof(OrganizeViewModel.IsConfirming):
            case nameof(OrganizeViewModel.IsBusy):
            case nameof(OrganizeViewModel.Notice):
            case nameof(OrganizeViewModel.IsStopping):
                // Only an IsConfirming change counts as a confirmation change; the other four
                // properties only ask for the step's default focus.
                KeepFocus(confirmationChanged: e.PropertyName == nameof(OrganizeViewModel.IsConfirming));
                break;

            case nameof(OrganizeViewModel.Plan):
                // A fresh preview opens on its first tab, scrolled to the top.
                PlanSections.SelectedIndex = 0;
                ContentScroller.ScrollToTop();
                break;

            // A new result scrolls to the top but leaves the selected tab alone, because the tabs
            // belong to the preview.
            case nameof(OrganizeViewModel.Result):
                ContentScroller.ScrollToTop();
                break;
        }
    }

    private void KeepFocus(bool confirmationChanged)
    {
        // Focus that sits outside this view is left alone; the view only steps in when focus is
        // inside it, on nothing, or on the window itself.
        if (!IsKeyboardFocusWithin && Keyboard.FocusedElement is not null and not Window)
        {
            return;
        }

        // Deferred to the dispatcher so focus moves after layout has updated the new step; moving it
        // synchronously here can race the button visibility change and drop focus to the top of the
        // window (worst when "Yes, apply" is pressed and its own button is the one that disappears).
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            // The view may have been unbound or hidden by the time this runs.
            if (_viewModel is null || !IsVisible)
            {
                return;
            }

            // The confirmation takes the place of the preview's own buttons, and Keyboard.Focus does
            // nothing for a control that is not visible. Without this Return and Escape fall to the
            // window and are never turned into Yes and Cancel.
            if (confirmationChanged && _viewModel.IsConfirming)
            {
                TryFocus(ConfirmApplyButton);
                return;
            }

            // Leaving the confirmation while still in Review returns focus to Apply; if Apply
            // cannot take focus, the general rules below decide.
            if (confirmationChanged && _viewModel.State == OrganizeState.Review && TryFocus(ApplyButton))
            {
                return;
            }

            // Focus that already sits on one of the step's own controls is left alone: a state or
            // notice change raised while the person is working must not move the keyboard under them.
            if (Keyboard.FocusedElement is UIElement current &&
                current.IsVisible && current.IsEnabled && IsAncestorOf(current))
            {
                return;
            }

            switch (_viewModel.State)
            {
                case OrganizeState.Review:
                    // Apply is tried first and Rescan only when Apply is hidden, disabled or
                    // refuses focus; the discard keeps the short-circuit chain as a statement.
                    _ = TryFocus(ApplyButton) || TryFocus(RescanButton);
                    break;
                case OrganizeState.Problem:
                    // The one control this step offers; without it Return has nothing to fall on.
                    TryFocus(ProblemRetryButton);
                    break;
                case OrganizeState.Results:
                    // The primary button first; Start over if that one is not available.
                    _ = TryFocus(PrimaryButton) || TryFocus(StartOverButton);
                    break;
                case OrganizeState.Start:
                    // The start screen waits on the folder itself: Return there scans, and the first
                    // keystroke edits the path.
                    TryFocus(FolderBox);
                    break;
                // Any other state focuses the primary button, and only when it is visible and
                // enabled.
                default:
                    TryFocus(PrimaryButton);
                    break;
            }
        });
    }

    private static bool TryFocus(UIElement element)
    {
        if (!element.IsVisible || !element.IsEnabled)
        {
            return false;
        }

        Keyboard.Focus(element);
        // Reports whether focus actually landed rather than trusting the call, so callers can
        // chain fallbacks with ||.
        return element.IsKeyboardFocused;
    }

    private void UpdateResponsiveLayout()
    {
        double width = ActualWidth;
        if (width <= 0)
        {
            return;
        }

        bool narrow = width < NarrowWidth;
        // The grid is only rearranged when the width crosses NarrowWidth. For example, going from
        // 590 to 580 changes nothing, while going from 590 to 610 restores the side-by-side row.
        if (narrow != IsNarrow)
        {
            IsNarrow = narrow;
            // When narrow, the buttons move to row 2 below the box and span both columns, and the
            // box also spans both columns.
            Grid.SetRow(ActionButtons, narrow ? 2 : 1);
            Grid.SetColumn(ActionButtons, narrow ? 0 : 1);
            Grid.SetColumnSpan(ActionButtons, narrow ? 2 : 1);
            Grid.SetColumnSpan(FolderBox, narrow ? 2 : 1);
            // When narrow, each button gets an 8 bottom margin so wrapped rows are spaced apart;
            // the panel's -8 bottom margin cancels that extra gap under the last row.
            ActionButtons.Margin = narrow ? new Thickness(0, 8, 0, -8) : new Thickness(8, 0, 0, 0);
            BrowseButton.Margin = narrow ? new Thickness(0, 0, 8, 8) : new Thickness(0, 0, 8, 0);
            PrimaryButton.Margin = narrow ? new Thickness(0, 0, 0, 8) : new Thickness(0);
        }

        // This is applied on every size change. A width of 650, for example, keeps the folder row
        // side by side (650 ≥ 600) but turns the content grid compact (650 < 720).
        LayoutAssist.SetCompact(ContentGrid, width < CompactWidth);
    }
}
