/*
 * The window around the two pages, bound to the MainViewModel: it switches between Organise and
 * History, shows the busy and recovery notices, and passes on what the window itself receives.
 * Esc asks the running change to stop, a dropped folder is scanned on the Organise page, and a
 * page that becomes visible puts keyboard focus on its main control.
 */
using System.Windows;
using System.Windows.Input;
using Tidy.Desktop.Services;
using Tidy.Presentation.ViewModels;

namespace Tidy.Desktop;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        OrganizePage.IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is true)
            {
                OrganizePage.FocusMainControl();
            }
        };
        HistoryPage.IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is true)
            {
                HistoryPage.FocusMainControl();
            }
        };
    }

    private MainViewModel? ViewModel => DataContext as MainViewModel;

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Not marked handled, so a Cancel button still answers Esc as well.
        if (e.Key == Key.Escape)
        {
            ViewModel?.RequestStop();
        }
    }

    // The preview events see a drop before the folder box, which would otherwise refuse a file drop.
    private void OnPreviewDragOver(object sender, DragEventArgs e)
    {
        e.Effects = DroppedPaths.Peek(e.Data) == DropKind.FileDrop ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void OnPreviewDrop(object sender, DragEventArgs e)
    {
        if (ViewModel is not { } viewModel || DroppedPaths.Read(e.Data) is not { } paths)
        {
            return;
        }

        e.Handled = true;
        viewModel.Page = Page.Organise;
        await viewModel.Organize.ScanDroppedAsync(paths);
    }
}
