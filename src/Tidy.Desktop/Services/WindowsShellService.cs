/*
 * Opens File Explorer at a path with that item selected, and reports success through a task. The
 * path is checked first: blank or relative paths fail at once. Show then runs on a fresh
 * background STA thread; its result, or false if it throws, completes the task. Show turns the
 * path into a shell item ID list, asks the shell to open and select it, and always frees the list.
 */
using System.IO;
using Tidy.Desktop.Interop;
using Tidy.Presentation.Services;

namespace Tidy.Desktop.Services;

// Opens File Explorer with a path selected. This runs on its own short-lived STA thread: the shell
// API is apartment-based and must not be called from (or block) the UI thread, and Tidy does not
// maintain a long-lived worker for a single occasional request.
internal sealed class WindowsShellService : IShellService
{
    public Task<bool> ShowInExplorerAsync(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
        {
            return Task.FromResult(false);
        }

        // RunContinuationsAsynchronously keeps awaiting code from resuming on the shell thread
        // when the result is set.
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                completion.TrySetResult(Show(path));
            }
            catch (Exception)
            {
                completion.TrySetResult(false);
            }
        })
        {
            // A background thread does not keep the process alive if the app exits while the shell
            // call is still running.
            IsBackground = true,
            Name = "Tidy shell",
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }

    private static bool Show(string path)
    {
        if (!Directory.Exists(path) && !File.Exists(path))
        {
            return false;
        }

        nint pidl = NativeMethods.ILCreateFromPathW(path);
        if (pidl == nint.Zero)
        {
            return false;
        }

        try
        {
            // The shell call returns an HRESULT, so any non-negative value counts as success.
            return NativeMethods.SHOpenFolderAndSelectItems(pidl, 0, nint.Zero, 0) >= 0;
        }
        finally
        {
            // The item ID list was allocated by ILCreateFromPathW and is released here whether or
            // not the shell call succeeds.
            NativeMethods.ILFree(pidl);
        }
    }
}
