/*
 * Opens the folder Tidy is asked to organise as a WindowsOrganizedFolder, or says why it cannot.
 * A path Windows could read in more than one way is refused before anything is opened. The folder
 * is then opened once, and everything else is asked of that handle: that it is a folder, that it
 * is on this computer's own drive and not kept by a cloud service, where Windows says it really
 * is (which must not be a protected location), and that its file system is NTFS. The handle then
 * becomes the organised folder's root, identified by that path, its volume serial number, its
 * file id and the file system name.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Tidy.Contracts;
using Tidy.Core.Platform;
using Tidy.Windows.Interop;

namespace Tidy.Windows;

internal sealed class WindowsFileSystem : ITidyFileSystem
{
    private static readonly char[] Separators = [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar];

    /// <summary>Folders that neither they nor anything under them is organised.</summary>
    private static readonly Environment.SpecialFolder[] ProtectedTrees =
    [
        Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles,
        Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.CommonApplicationData,
        Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData,
    ];

    public FolderOpening OpenFolder(string path, FolderAccess access)
    {
        // A name ending in a dot or a space is one Windows would quietly trim, so it could open a
        // folder other than the one named.
        if (!Path.IsPathFullyQualified(path) || path.Contains('\0')
            || path.Split(Separators, StringSplitOptions.RemoveEmptyEntries).Any(part => part.EndsWith('.') || part.EndsWith(' ')))
        {
            return new FolderOpening(FolderStatus.InvalidPath, "The path is not a complete path that names one folder.");
        }

        string full = Path.GetFullPath(path);
        string native = full.StartsWith(@"\\", StringComparison.Ordinal) ? @"\??\UNC\" + full[2..] : @"\??\" + full;
        // The same rights and sharing as the organised folder's subfolders.
        int status = Ntdll.Open(null, native, Ntdll.FileReadAttributes | Ntdll.FileTraverse | Ntdll.FileListDirectory,
            access == FolderAccess.Read ? Ntdll.FileShareRead | Ntdll.FileShareWrite : Ntdll.FileShareAll,
            Ntdll.FileOpen, Ntdll.FileDirectoryFile, out var handle, out _);
        if (status < Ntdll.StatusSuccess)
        {
            handle.Dispose();
            return status switch
            {
                Ntdll.StatusObjectNameNotFound or Ntdll.StatusObjectPathNotFound =>
                    new FolderOpening(FolderStatus.NotFound, "There is no folder at this path."),
                Ntdll.StatusAccessDenied => new FolderOpening(FolderStatus.AccessDenied, "Windows denied access to the folder."),
                Ntdll.StatusNotADirectory => new FolderOpening(FolderStatus.NotAFolder, "The path leads to a file, not a folder."),
                Ntdll.StatusObjectNameInvalid or Ntdll.StatusObjectPathSyntaxBad or Ntdll.StatusNameTooLong =>
                    new FolderOpening(FolderStatus.InvalidPath, "Windows cannot use this path."),
                _ => new FolderOpening(FolderStatus.Failed,
                    "The folder could not be opened: " + Marshal.GetPInvokeErrorMessage((int)Ntdll.RtlNtStatusToDosError(status))),
            };
        }

        var opening = Examine(handle, access);
        if (opening.Folder is null)
        {
            handle.Dispose();
        }

        return opening;
    }

    private static FolderOpening Examine(SafeFileHandle handle, FolderAccess access)
    {
        if (Handles.Read(handle) is not { } facts || Handles.FinalPath(handle) is not { } finalPath)
        {
            return new FolderOpening(FolderStatus.Failed, "Windows could not report the folder's identity.");
        }

        if (!facts.IsDirectory)
        {
            return new FolderOpening(FolderStatus.NotAFolder, "The path does not lead to a folder.");
        }

        // A reparse point still there after the open is a cloud provider's, not a link.
        if (facts.IsReparsePoint || Handles.IsCloudOrOffline(facts.Attributes) || Ntdll.IsRemoteDevice(handle) is not false)
        {
            return new FolderOpening(FolderStatus.UnsupportedLocation,
                "The folder is on a network drive or kept in sync by a cloud service.");
        }

        string folderPath = FolderPaths.ForDisplay(finalPath);
        if (IsProtected(folderPath))
        {
            return new FolderOpening(FolderStatus.NotAllowed, "The folder is a drive or a Windows, program or settings folder.");
        }

        if (FileSystemName(handle) is not { } fileSystem)
        {
            return new FolderOpening(FolderStatus.Failed, "Windows could not report the drive's file system.");
        }

        if (!string.Equals(fileSystem, "NTFS", StringComparison.OrdinalIgnoreCase))
        {
            return new FolderOpening(FolderStatus.UnsupportedFileSystem, $"The drive uses {fileSystem}, not NTFS.");
        }

        var root = new RootFolder
        {
            Path = folderPath,
            VolumeSerialNumber = facts.VolumeSerialNumber,
            FolderId = facts.FileId,
            FileSystem = fileSystem,
        };
        return new FolderOpening(FolderStatus.Ok, null, new WindowsOrganizedFolder(handle, root, access));
    }

    /// <summary>A drive itself, the user folder itself, or in one of ProtectedTrees.</summary>
    private static bool IsProtected(string path)
    {
        string folder = Path.TrimEndingDirectorySeparator(path);
        return Same(folder, Path.GetPathRoot(folder))
            || Same(folder, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))
            || ProtectedTrees.Select(Environment.GetFolderPath).Any(tree => tree.Length > 0
                && (Same(folder, tree) || folder.StartsWith(Path.TrimEndingDirectorySeparator(tree) + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase)));

        static bool Same(string folder, string? other) => !string.IsNullOrEmpty(other)
            && string.Equals(folder, Path.TrimEndingDirectorySeparator(other), StringComparison.OrdinalIgnoreCase);
    }

    private static unsafe string? FileSystemName(SafeFileHandle handle)
    {
        const int Size = 261;
        char* name = stackalloc char[Size];
        return Kernel32.GetVolumeInformationByHandleW(handle, null, 0, null, null, null, name, Size) ? new string(name) : null;
    }
}
