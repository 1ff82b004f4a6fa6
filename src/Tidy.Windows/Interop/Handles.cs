/*
 * What WindowsOrganizedFolder asks of an open handle: the entries of a folder, the facts of one
 * file or folder (kind, size, times, volume and file id), where Windows says it really is and the
 * name it is stored under, and whether facts still match a recorded FileIdentity. File ids are 32
 * lowercase hex characters and volume serial numbers 16, so the two compare as plain strings.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Tidy.Contracts;

namespace Tidy.Windows.Interop;

internal static class Handles
{
    private const uint ReparseTagMountPoint = 0xA0000003;
    private const uint ReparseTagSymlink = 0xA000000C;
    /// <summary>The cloud files tag; its 0x0000F000 bits number the provider's variants.</summary>
    private const uint ReparseTagCloud = 0x9000001A;
    private const uint ReparseTagCloudMask = 0xFFFF0FFF;

    /// <summary>FILE_FULL_DIR_INFO up to its name, which follows inline as UTF-16.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FileFullDirInfo
    {
        internal uint NextEntryOffset;
        internal uint FileIndex;
        internal long CreationTime;
        internal long LastAccessTime;
        internal long LastWriteTime;
        internal long ChangeTime;
        internal long EndOfFile;
        internal long AllocationSize;
        internal uint FileAttributes;
        internal uint FileNameLength;
        /// <summary>Holds the reparse tag when the entry is a reparse point.</summary>
        internal uint EaSize;
    }

    private const int FileNameOffset = 68;

    private static readonly long MaxFileTime = DateTime.MaxValue.ToFileTimeUtc();

    /// <summary>One entry as the folder's enumeration reports it, times as FILETIME values.</summary>
    internal readonly record struct ListedEntry(string Name, uint Attributes, uint ReparseTag, long Size,
        long LastWriteTime, long CreationTime);

    /// <summary>What Read returns about one open file or folder.</summary>
    internal sealed record FileFacts(uint Attributes, uint ReparseTag, long Size, DateTimeOffset LastWriteUtc,
        DateTimeOffset? CreatedUtc, bool DeletePending, bool IsDirectory, string VolumeSerialNumber, string FileId)
    {
        internal bool IsReparsePoint => (Attributes & Ntdll.FileAttributeReparsePoint) != 0;
        internal FileIdentity Identity => new(VolumeSerialNumber, FileId, Size, LastWriteUtc);
    }

    /// <summary>
    /// Adds the folder's entries, without "." and "..", from its start. Stops with tooMany set once
    /// more than limit are found. On failure returns false with the Win32 error in status.
    /// </summary>
    internal static unsafe bool List(SafeFileHandle folder, int limit, List<ListedEntry> entries, out bool tooMany,
        out int status, CancellationToken cancellationToken)
    {
        tooMany = false;
        status = 0;
        var buffer = new byte[64 * 1024];
        for (int infoClass = Kernel32.FileFullDirectoryRestartInfoClass; ; infoClass = Kernel32.FileFullDirectoryInfoClass)
        {
            cancellationToken.ThrowIfCancellationRequested();
            fixed (byte* start = buffer)
            {
                if (!Kernel32.GetFileInformationByHandleEx(folder, infoClass, start, (uint)buffer.Length))
                {
                    status = Marshal.GetLastPInvokeError();
                    return status == Kernel32.ErrorNoMoreFiles;
                }

                for (byte* at = start; ; at += ((FileFullDirInfo*)at)->NextEntryOffset)
                {
                    var info = (FileFullDirInfo*)at;
                    string name = new((char*)(at + FileNameOffset), 0, (int)info->FileNameLength / sizeof(char));
                    if (name is not ("." or ".."))
                    {
                        if (entries.Count == limit)
                        {
                            tooMany = true;
                            return true;
                        }

                        bool reparse = (info->FileAttributes & Ntdll.FileAttributeReparsePoint) != 0;
                        entries.Add(new ListedEntry(name, info->FileAttributes, reparse ? info->EaSize : 0,
                            info->EndOfFile, info->LastWriteTime, info->CreationTime));
                    }

                    if (info->NextEntryOffset == 0)
                    {
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Null when any part could not be read, or when the last-write time is not one a
    /// FileIdentity can hold.
    /// </summary>
    internal static unsafe FileFacts? Read(SafeFileHandle handle)
    {
        FileBasicInfo basic;
        FileStandardInfo standard;
        FileAttributeTagInfo tag;
        FileIdInfo id;
        if (!Kernel32.GetFileInformationByHandleEx(handle, Kernel32.FileBasicInfoClass, &basic, (uint)sizeof(FileBasicInfo))
            || !Kernel32.GetFileInformationByHandleEx(handle, Kernel32.FileStandardInfoClass, &standard, (uint)sizeof(FileStandardInfo))
            || !Kernel32.GetFileInformationByHandleEx(handle, Kernel32.FileAttributeTagInfoClass, &tag, (uint)sizeof(FileAttributeTagInfo))
            || !Kernel32.GetFileInformationByHandleEx(handle, Kernel32.FileIdInfoClass, &id, (uint)sizeof(FileIdInfo))
            || FromFileTime(basic.LastWriteTime) is not { } lastWrite)
        {
            return null;
        }

        bool reparse = (tag.FileAttributes & Ntdll.FileAttributeReparsePoint) != 0;
        return new FileFacts(tag.FileAttributes, reparse ? tag.ReparseTag : 0, standard.EndOfFile, lastWrite,
            FromFileTime(basic.CreationTime), standard.DeletePending != 0, standard.Directory != 0,
            id.VolumeSerialNumber.ToString("x16"), Convert.ToHexStringLower(new ReadOnlySpan<byte>(id.FileId, 16)));
    }

    /// <summary>Where Windows says the handle's object is now, with its \\?\ prefix; null on failure.</summary>
    internal static unsafe string? FinalPath(SafeFileHandle handle)
    {
        var buffer = new char[260];
        while (true)
        {
            uint length;
            fixed (char* path = buffer)
            {
                length = Kernel32.GetFinalPathNameByHandleW(handle, path, (uint)buffer.Length, 0);
            }

            if (length == 0)
            {
                return null;
            }

            if (length < buffer.Length)
            {
                return new string(buffer, 0, (int)length);
            }

            buffer = new char[length];
        }
    }

    /// <summary>The name the object is stored under, in its stored spelling.</summary>
    internal static string? StoredName(SafeFileHandle handle) =>
        FinalPath(handle) is { } path && Path.GetFileName(path) is { Length: > 0 } name ? name : null;

    /// <summary>Null for a time of zero or one a DateTimeOffset cannot hold.</summary>
    internal static DateTimeOffset? FromFileTime(long fileTime) =>
        fileTime > 0 && fileTime <= MaxFileTime ? new DateTimeOffset(DateTime.FromFileTimeUtc(fileTime)) : null;

    internal static EntryKind KindOfReparsePoint(uint reparseTag) => reparseTag switch
    {
        0 => EntryKind.Unknown,
        ReparseTagSymlink => EntryKind.SymbolicLink,
        ReparseTagMountPoint => EntryKind.Junction,
        _ when (reparseTag & ReparseTagCloudMask) == ReparseTagCloud => EntryKind.CloudPlaceholder,
        _ => EntryKind.OtherReparsePoint,
    };

    /// <summary>Whether the content is elsewhere: offline, or fetched by a provider when opened or read.</summary>
    internal static bool IsCloudOrOffline(uint attributes) =>
        (attributes & (Ntdll.FileAttributeOffline | Ntdll.FileAttributeRecallOnOpen | Ntdll.FileAttributeRecallOnDataAccess)) != 0;

    /// <summary>
    /// True when the facts show the recorded file unchanged. Otherwise modified is set when it is
    /// the same file (volume and id) with another size or last-write time, and clear when it is a
    /// different file.
    /// </summary>
    internal static bool Matches(FileFacts facts, FileIdentity expected, out bool modified)
    {
        bool same = facts.VolumeSerialNumber == expected.VolumeSerialNumber && facts.FileId == expected.FileId;
        modified = same && (facts.Size != expected.SizeBytes || facts.LastWriteUtc != expected.LastWriteUtc);
        return same && !modified;
    }
}
