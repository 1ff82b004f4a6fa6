/*
 * Supplies the Downloads path and a suggestion list of Downloads, Desktop and Documents, in that
 * order. Downloads comes from the shell known-folder API. Desktop and Documents come from
 * Environment with DoNotVerify, so existence is not checked there. Add checks every candidate
 * itself and silently drops one that is empty, missing, or raises an I/O, access or argument
 * error. Everything is read once, in the constructor, and exposed as read-only properties.
 */
using System.IO;
using System.Runtime.InteropServices;
using Tidy.Desktop.Interop;
using Tidy.Presentation.Services;

namespace Tidy.Desktop.Services;

// Reads each folder once when the service is created; folders that do not exist are not suggested.
internal sealed class WindowsKnownFolders : IKnownFolders
{
    public WindowsKnownFolders()
    {
        Downloads = ReadDownloads();
        List<KnownFolder> suggestions = [];

        Add(suggestions, "Downloads", Downloads);
        Add(suggestions, "Desktop", Environment.GetFolderPath(
            Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolderOption.DoNotVerify));
        Add(suggestions, "Documents", Environment.GetFolderPath(
            Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify));
        Suggestions = suggestions;
    }

    /// <summary>
    /// Can be non-null while missing from Suggestions, when the path resolves but the folder does
    /// not exist.
    /// </summary>
    public string? Downloads { get; }

    public IReadOnlyList<KnownFolder> Suggestions { get; }

    private static void Add(List<KnownFolder> suggestions, string name, string? path)
    {
        try
        {
            if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
            {
                suggestions.Add(new KnownFolder(name, path));
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
        }
    }

    private static string? ReadDownloads()
    {
        int hr = NativeMethods.SHGetKnownFolderPath(
            NativeMethods.DownloadsFolderId, 0, nint.Zero, out var ppszPath);
        // A negative HRESULT gives null, and Add then leaves Downloads out of the suggestions.
        if (hr < 0)
        {
            return null;
        }

        try
        {
            return Marshal.PtrToStringUni(ppszPath);
        }
        finally
        {
            // The shell allocates the path string with the COM task allocator, so it is freed here
            // even if the conversion throws.
            Marshal.FreeCoTaskMem(ppszPath);
        }
    }
}
