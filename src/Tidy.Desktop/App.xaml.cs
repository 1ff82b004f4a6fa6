/*
 * Starts the window. The DLL search is limited to System32 first, as the command line does. The
 * engine is created with the default journal folder; when that folder cannot be used the reason
 * is shown and the program exits with 1. Otherwise the desktop services, the main view model and
 * the window are made, the window is shown, and a folder given on the command line is scanned.
 * The view model is disposed at exit.
 */
using System.Windows;
using Tidy.Contracts;
using Tidy.Desktop.Services;
using Tidy.Presentation.ViewModels;
using Tidy.Windows;

namespace Tidy.Desktop;

public partial class App : Application
{
    private MainViewModel? _viewModel;

    public App()
    {
        NativeLibraryPolicy.RestrictToSystem32();
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        ITidyEngine engine;
        try
        {
            engine = WindowsTidyEngine.Create(null, null);
        }
        catch (InvalidOperationException exception)
        {
            MessageBox.Show(exception.Message, "Tidy", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }

        var window = new MainWindow();
        _viewModel = new MainViewModel(
            engine,
            new WpfFolderPickerService(() => window),
            new WpfClipboardService(),
            new WindowsShellService(),
            new WindowsKnownFolders(),
            new FileSystemPathProbe(),
            TimeProvider.System);
        window.DataContext = _viewModel;
        MainWindow = window;
        window.Show();

        await _viewModel.InitializeAsync(StartupOptions.Parse(e.Args));
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _viewModel?.Dispose();
        base.OnExit(e);
    }
}
