/*
 * The shell32 calls the desktop services make: reading the Downloads known folder, and opening
 * File Explorer with one item selected through an item ID list that is then freed. Each returns
 * an HRESULT or a pointer that is zero on failure; none sets the last error.
 */
using System.Runtime.InteropServices;

namespace Tidy.Desktop.Interop;

internal static class NativeMethods
{
    /// <summary>FOLDERID_Downloads.</summary>
    internal static readonly Guid DownloadsFolderId = new("374DE290-123F-4565-9164-39C4925E467B");

    /// <summary>The path comes back in memory from the COM task allocator, freed by the caller.</summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    internal static extern int SHGetKnownFolderPath(in Guid folderId, uint flags, nint token, out nint path);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    internal static extern nint ILCreateFromPathW(string path);

    [DllImport("shell32.dll")]
    internal static extern int SHOpenFolderAndSelectItems(nint folder, uint count, nint items, uint flags);

    [DllImport("shell32.dll")]
    internal static extern void ILFree(nint pidl);
}
