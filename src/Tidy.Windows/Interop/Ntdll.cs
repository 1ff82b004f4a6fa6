/*
 * Thin wrappers over ntdll that open or create files and folders relative to an optional folder
 * handle, rename without overwriting, mark items for deletion and ask whether a volume is remote.
 * The structs mirror native layouts and are filled on the stack or in a pinned buffer, then passed
 * by pointer. Every wrapper returns the raw NTSTATUS (negative means failure), which callers
 * compare with the Status constants or turn into a Win32 error through RtlNtStatusToDosError.
 * Whenever a raw handle value goes into a native struct, its SafeFileHandle is ref-counted for the
 * duration so it cannot be closed and reused mid-call.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Tidy.Windows.Interop;

/// <summary>
/// Field order and types must match the native layout exactly, since the struct is handed to ntdll
/// by pointer.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct UnicodeString
{
    /// <summary>
    /// Length and MaximumLength count bytes, not characters, and the buffer needs no terminating
    /// null.
    /// </summary>
    internal ushort Length;
    internal ushort MaximumLength;
    internal char* Buffer;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct ObjectAttributes
{
    /// <summary>
    /// Must hold sizeof(ObjectAttributes); Open sets it that way.
    /// </summary>
    internal uint Length;
    internal IntPtr RootDirectory;
    internal UnicodeString* ObjectName;
    internal uint Attributes;
    internal IntPtr SecurityDescriptor;
    internal IntPtr SecurityQualityOfService;
}

[StructLayout(LayoutKind.Sequential)]
internal struct IoStatusBlock
{
    /// <summary>
    /// After NtCreateFile, Information holds the create outcome that Open compares with
    /// FileCreated.
    /// </summary>
    internal IntPtr Status;
    internal IntPtr Information;
}

[StructLayout(LayoutKind.Sequential)]
internal struct FileBasicInfo
{
    internal long CreationTime;
    internal long LastAccessTime;
    internal long LastWriteTime;
    internal long ChangeTime;
    internal uint FileAttributes;
}

[StructLayout(LayoutKind.Sequential)]
internal struct FileStandardInfo
{
    internal long AllocationSize;
    internal long EndOfFile;
    internal uint NumberOfLinks;
    /// <summary>
    /// One-byte fields, so the struct keeps the native size and offsets.
    /// </summary>
    internal byte DeletePending;
    internal byte Directory;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct FileIdInfo
{
    internal ulong VolumeSerialNumber;
    /// <summary>
    /// The 16-byte identifier is stored inline, so the struct has a fixed size with no separate
    /// allocation.
    /// </summary>
    internal fixed byte FileId[16];
}

[StructLayout(LayoutKind.Sequential)]
internal struct SecurityQualityOfService
{
    internal uint Length;
    internal int ImpersonationLevel;
    internal byte ContextTrackingMode;
    internal byte EffectiveOnly;
}

[StructLayout(LayoutKind.Sequential)]
internal struct FileAttributeTagInfo
{
    internal uint FileAttributes;
    internal uint ReparseTag;
}

[StructLayout(LayoutKind.Sequential)]
internal struct FileFsDeviceInformation
{
    internal uint DeviceType;
    internal uint Characteristics;
}

internal static partial class Ntdll
{
    internal const uint Delete = 0x00010000;
    internal const uint Synchronize = 0x00100000;
    internal const uint FileListDirectory = 0x00000001;
    internal const uint FileAddFile = 0x00000002;
    internal const uint FileTraverse = 0x00000020;
    internal const uint FileReadAttributes = 0x00000080;
    internal const uint FileShareRead = 0x00000001;
    internal const uint FileShareWrite = 0x00000002;
    internal const uint FileShareDelete = 0x00000004;
    internal const uint FileShareAll = FileShareRead | FileShareWrite | FileShareDelete;
    internal const uint FileOpen = 0x00000001;
    internal const uint FileOpenIf = 0x00000003;
    internal const uint FileDirectoryFile = 0x00000001;
    internal const uint FileSynchronousIoNonAlert = 0x00000020;
    internal const uint FileNonDirectoryFile = 0x00000040;
    internal const uint FileOpenReparsePoint = 0x00200000;
    internal const uint ObjectCaseInsensitive = 0x00000040;
    internal const long FileCreated = 2;
    internal const int FileRenameInformationClass = 10;
    internal const int FileDispositionInformationClass = 13;
    internal const int FileFsDeviceInformationClass = 4;
    internal const uint FileRemoteDevice = 0x00000010;
    internal const uint FileAttributeHidden = 0x00000002;
    internal const uint FileAttributeSystem = 0x00000004;
    internal const uint FileAttributeDirectory = 0x00000010;
    internal const uint FileAttributeReparsePoint = 0x00000400;
    internal const uint FileAttributeOffline = 0x00001000;
    internal const uint FileAttributeRecallOnOpen = 0x00040000;
    internal const uint FileAttributeRecallOnDataAccess = 0x00400000;

    internal const int StatusSuccess = 0;
    internal const int StatusObjectNameInvalid = unchecked((int)0xC0000033);
    internal const int StatusObjectNameNotFound = unchecked((int)0xC0000034);
    internal const int StatusObjectNameCollision = unchecked((int)0xC0000035);
    internal const int StatusObjectPathNotFound = unchecked((int)0xC000003A);
    internal const int StatusAccessDenied = unchecked((int)0xC0000022);
    internal const int StatusSharingViolation = unchecked((int)0xC0000043);
    internal const int StatusFileLockConflict = unchecked((int)0xC0000054);
    internal const int StatusDeletePending = unchecked((int)0xC0000056);
    internal const int StatusFileIsADirectory = unchecked((int)0xC00000BA);
    internal const int StatusNotSameDevice = unchecked((int)0xC00000D4);
    internal const int StatusDirectoryNotEmpty = unchecked((int)0xC0000101);
    internal const int StatusNotADirectory = unchecked((int)0xC0000103);
    internal const int StatusCannotDelete = unchecked((int)0xC0000121);
    internal const int StatusFileDeleted = unchecked((int)0xC0000123);
    internal const int StatusNameTooLong = unchecked((int)0xC0000106);
    internal const int StatusObjectPathSyntaxBad = unchecked((int)0xC000003B);

    [LibraryImport("ntdll.dll")]
    internal static partial uint RtlNtStatusToDosError(int status);

    [LibraryImport("ntdll.dll")]
    private static unsafe partial int NtCreateFile(out SafeFileHandle fileHandle, uint desiredAccess, ObjectAttributes* objectAttributes,
        IoStatusBlock* ioStatusBlock, long* allocationSize, uint fileAttributes, uint shareAccess, uint createDisposition,
        uint createOptions, void* eaBuffer, uint eaLength);

    [LibraryImport("ntdll.dll")]
    private static unsafe partial int NtSetInformationFile(SafeFileHandle fileHandle, IoStatusBlock* ioStatusBlock, void* fileInformation,
        uint length, int fileInformationClass);

    [LibraryImport("ntdll.dll")]
    private static unsafe partial int NtQueryVolumeInformationFile(SafeFileHandle fileHandle, IoStatusBlock* ioStatusBlock,
        void* fsInformation, uint length, int fsInformationClass);

    /// <summary>
    /// Opens name, relative to directory when one is given and otherwise as a full native path, and
    /// reports through created whether the item was newly made. Name matching is case-insensitive,
    /// and I/O on the handle is synchronous because Synchronize and FileSynchronousIoNonAlert are
    /// always added.
    /// </summary>
    internal static unsafe int Open(SafeFileHandle? directory, string name, uint access, uint share, uint disposition, uint options,
        out SafeFileHandle handle, out bool created)
    {
        created = false;
        // UnicodeString.Length is a ushort of bytes: 32767 chars is 65534 bytes and still fits,
        // but 32768 chars would be 65536 and wrap to 0.
        if (name.Length > 32767)
        {
            handle = new SafeFileHandle();
            return StatusObjectNameInvalid;
        }

        bool addedRef = false;
        try
        {
            // The ref keeps the raw folder handle from being released while NtCreateFile uses it;
            // finally drops the ref only if it was taken.
            directory?.DangerousAddRef(ref addedRef);
            fixed (char* chars = name)
            {
                var uname = new UnicodeString { Length = (ushort)(name.Length * sizeof(char)), MaximumLength = (ushort)(name.Length * sizeof(char)), Buffer = chars };
                var qos = new SecurityQualityOfService { Length = (uint)sizeof(SecurityQualityOfService), ImpersonationLevel = 0 };
                var attrs = new ObjectAttributes
                {
                    Length = (uint)sizeof(ObjectAttributes), RootDirectory = directory?.DangerousGetHandle() ?? IntPtr.Zero,
                    ObjectName = &uname, Attributes = ObjectCaseInsensitive, SecurityQualityOfService = (IntPtr)(&qos)
                };
                IoStatusBlock iosb;
                int status = NtCreateFile(out handle, access | Synchronize, &attrs, &iosb, null, 0, share, disposition,
                    options | FileSynchronousIoNonAlert, null, 0);
                // A success status with no usable handle is reported as access denied, so callers
                // never get an invalid handle alongside a success code.
                if (status >= 0 && handle.IsInvalid)
                    return StatusAccessDenied;
                // created is true only when the call succeeded and the item did not exist before,
                // for example with FileOpenIf on a new name.
                created = status >= 0 && iosb.Information == FileCreated;
                return status;
            }
        }
        finally
        {
            if (addedRef) directory!.DangerousRelease();
        }
    }

    /// <summary>
    /// Moves file to newName inside targetDirectory; the replace flag stays zero, so an existing
    /// target makes the call fail instead of being overwritten.
    /// </summary>
    internal static unsafe int RenameNoReplace(SafeFileHandle file, SafeFileHandle targetDirectory, string newName)
    {
        // The buffer is laid out as the flag byte padded to pointer size, the root handle, the
        // uint byte length, then the name. On 64-bit, "a.txt" gives offsets 8, 16 and 20, with 10
        // name bytes and a buffer of 20 + 10 + 2 = 32.
        int rootOffset = IntPtr.Size;
        int lengthOffset = rootOffset + IntPtr.Size;
        int nameOffset = lengthOffset + sizeof(uint);
        int byteLength = newName.Length * sizeof(char);
        var buffer = new byte[nameOffset + byteLength + sizeof(char)];
        // Both handles are ref-counted because the folder's raw value is written into the buffer
        // and the file handle is passed to the native call.
        bool fileRef = false, dirRef = false;
        try
        {
            file.DangerousAddRef(ref fileRef);
            targetDirectory.DangerousAddRef(ref dirRef);
            fixed (byte* p = buffer)
            {
                *p = 0;
                *(IntPtr*)(p + rootOffset) = targetDirectory.DangerousGetHandle();
                *(int*)(p + lengthOffset) = byteLength;
                IoStatusBlock iosb;
                fixed (char* chars = newName)
                    Buffer.MemoryCopy(chars, p + nameOffset, byteLength, byteLength);
                return NtSetInformationFile(file, &iosb, p, (uint)buffer.Length, FileRenameInformationClass);
            }
        }
        finally
        {
            if (dirRef) targetDirectory.DangerousRelease();
            if (fileRef) file.DangerousRelease();
        }
    }

    /// <summary>
    /// Sets the disposition flag to 1, so the item is deleted once every handle to it is closed;
    /// the handle needs Delete access.
    /// </summary>
    internal static unsafe int MarkForDeletion(SafeFileHandle handle)
    {
        byte info = 1;
        IoStatusBlock iosb;
        return NtSetInformationFile(handle, &iosb, &info, sizeof(byte), FileDispositionInformationClass);
    }

    /// <summary>
    /// Returns null when the volume query fails, otherwise whether the device characteristics
    /// include FileRemoteDevice.
    /// </summary>
    internal static unsafe bool? IsRemoteDevice(SafeFileHandle handle)
    {
        FileFsDeviceInformation info;
        IoStatusBlock iosb;
        return NtQueryVolumeInformationFile(handle, &iosb, &info, (uint)sizeof(FileFsDeviceInformation),
            FileFsDeviceInformationClass) >= 0 ? (info.Characteristics & FileRemoteDevice) != 0 : null;
    }
}
