/*
 * The kernel32 calls that Handles, FlushFolder and NativeLibraryPolicy make: reading a handle's
 * basic, standard, attribute-tag and id information or the next batch of a folder's entries,
 * asking where a handle really is and what file system holds it, flushing a handle, and limiting
 * where DLLs are loaded from. Each sets the last error on failure, read with
 * Marshal.GetLastPInvokeError.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Tidy.Windows.Interop;

internal static partial class Kernel32
{
    internal const int FileBasicInfoClass = 0;
    internal const int FileStandardInfoClass = 1;
    internal const int FileAttributeTagInfoClass = 9;
    internal const int FileFullDirectoryInfoClass = 14;
    internal const int FileFullDirectoryRestartInfoClass = 15;
    internal const int FileIdInfoClass = 18;
    internal const int ErrorNoMoreFiles = 18;
    internal const uint LoadLibrarySearchSystem32 = 0x00000800;

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool FlushFileBuffers(SafeFileHandle file);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static unsafe partial bool GetFileInformationByHandleEx(SafeFileHandle file, int infoClass, void* info, uint size);

    /// <summary>
    /// Returns the length without the terminating null, or the size needed with it when the buffer
    /// is too small, or 0 on failure.
    /// </summary>
    [LibraryImport("kernel32.dll", SetLastError = true)]
    internal static unsafe partial uint GetFinalPathNameByHandleW(SafeFileHandle file, char* path, uint size, uint flags);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static unsafe partial bool GetVolumeInformationByHandleW(SafeFileHandle file, char* volumeName, uint volumeNameSize,
        uint* serialNumber, uint* maximumComponentLength, uint* fileSystemFlags, char* fileSystemName, uint fileSystemNameSize);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool SetDefaultDllDirectories(uint directoryFlags);
}
