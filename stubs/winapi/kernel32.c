/*
 * A stand-in for kernel32.dll on Linux, so that Tidy.Windows runs on real folders here. It is not
 * Windows: it holds only the functions Tidy.Windows calls, over POSIX calls, and a handle is a
 * file descriptor. A failing call returns FALSE (or 0) with the Win32 error in errno, which .NET
 * reads as the last error; on Linux the text .NET gives for such a code is that of the errno of
 * the same number. What it reports in place of Windows:
 * - the volume is the device: its serial number is st_dev, its file system is always "NTFS";
 * - a file id is the inode number in the first 8 of its 16 bytes;
 * - the creation time is the last-write time (fstat keeps no creation time);
 * - attributes: see attributes() in winapi.h; a folder listing comes from readdir, resumed
 *   through the descriptor's own offset, and includes "." and "..";
 * - the final path of a handle is its /proc/self/fd link, a POSIX path with no \\?\ prefix;
 * - FlushFileBuffers is fsync; SetDefaultDllDirectories does nothing.
 */
#include "winapi.h"
#include <dirent.h>
#include <fcntl.h>
#include <stddef.h>
#include <sys/stat.h>

typedef int32_t BOOL;

typedef struct { int64_t CreationTime, LastAccessTime, LastWriteTime, ChangeTime; uint32_t FileAttributes; } FILE_BASIC_INFO;
typedef struct { int64_t AllocationSize, EndOfFile; uint32_t NumberOfLinks; uint8_t DeletePending, Directory; } FILE_STANDARD_INFO;
typedef struct { uint32_t FileAttributes, ReparseTag; } FILE_ATTRIBUTE_TAG_INFO;
typedef struct { uint64_t VolumeSerialNumber; uint8_t FileId[16]; } FILE_ID_INFO;
typedef struct {
    uint32_t NextEntryOffset, FileIndex;
    int64_t CreationTime, LastAccessTime, LastWriteTime, ChangeTime, EndOfFile, AllocationSize;
    uint32_t FileAttributes, FileNameLength, EaSize;
    uint16_t FileName[];
} FILE_FULL_DIR_INFO;

static BOOL fail(uint32_t win32) { errno = (int)win32; return 0; }
static BOOL fail_errno(int err) { return fail(errors[error_index(err)].win32); }

/* Fills buffer with the entries that fit from the descriptor's offset on, and leaves the offset
 * at the first entry that did not fit. */
static BOOL list(int fd, uint8_t *buffer, uint32_t size, int restart)
{
    off_t start = lseek(fd, 0, restart ? SEEK_SET : SEEK_CUR);
    int copy = start < 0 ? -1 : dup(fd);
    DIR *dir = copy < 0 ? NULL : fdopendir(copy);
    if (!dir) { int err = errno; if (copy >= 0) close(copy); return fail_errno(err); }
    FILE_FULL_DIR_INFO *previous = NULL;
    uint32_t used = 0;
    int err = 0, full = 0;
    for (int first = 1;; first = 0) {
        long position = first ? (long)start : telldir(dir);
        errno = 0;
        struct dirent *entry = readdir(dir);
        if (!entry) { err = errno; break; }
        struct stat st;
        uint16_t name[512];
        int units = to_utf16(entry->d_name, name, 512);
        if (units < 0 || fstatat(dirfd(dir), entry->d_name, &st, AT_SYMLINK_NOFOLLOW) != 0) continue;
        uint32_t length = (uint32_t)(offsetof(FILE_FULL_DIR_INFO, FileName) + units * 2);
        if (used + length > size) { lseek(fd, position, SEEK_SET); full = 1; break; }
        FILE_FULL_DIR_INFO *info = (FILE_FULL_DIR_INFO *)(buffer + used);
        memset(info, 0, offsetof(FILE_FULL_DIR_INFO, FileName));
        info->CreationTime = info->LastWriteTime = filetime(st.st_mtim);
        info->LastAccessTime = filetime(st.st_atim);
        info->ChangeTime = filetime(st.st_ctim);
        info->EndOfFile = S_ISDIR(st.st_mode) ? 0 : st.st_size;
        info->AllocationSize = (int64_t)st.st_blocks * 512;
        info->FileAttributes = attributes(&st, entry->d_name, &info->EaSize); /* EaSize holds the reparse tag */
        info->FileNameLength = (uint32_t)units * 2;
        memcpy(info->FileName, name, (size_t)units * 2);
        if (previous) previous->NextEntryOffset = (uint32_t)((uint8_t *)info - (uint8_t *)previous);
        previous = info;
        used = (used + length + 7) & ~7u;
    }
    closedir(dir);
    if (err) return fail_errno(err);
    if (!previous) return fail(full ? 234 /* ERROR_MORE_DATA */ : 18 /* ERROR_NO_MORE_FILES */);
    return 1;
}

API BOOL GetFileInformationByHandleEx(intptr_t handle, int32_t infoClass, void *info, uint32_t size)
{
    struct stat st;
    char path[4096];
    uint32_t tag;
    if (infoClass == 14 || infoClass == 15) /* FileFullDirectoryInfo, FileFullDirectoryRestartInfo */
        return list((int)handle, info, size, infoClass == 15);
    if (fstat((int)handle, &st) != 0 || fd_path(handle, path, sizeof path) != 0) return fail_errno(errno);
    uint32_t attrs = attributes(&st, path, &tag);
    if (infoClass == 0 && size >= sizeof(FILE_BASIC_INFO)) {
        FILE_BASIC_INFO *basic = info;
        basic->CreationTime = basic->LastWriteTime = filetime(st.st_mtim);
        basic->LastAccessTime = filetime(st.st_atim);
        basic->ChangeTime = filetime(st.st_ctim);
        basic->FileAttributes = attrs;
    } else if (infoClass == 1 && size >= sizeof(FILE_STANDARD_INFO)) {
        FILE_STANDARD_INFO *standard = info;
        standard->AllocationSize = (int64_t)st.st_blocks * 512;
        standard->EndOfFile = S_ISDIR(st.st_mode) ? 0 : st.st_size;
        standard->NumberOfLinks = (uint32_t)st.st_nlink;
        standard->DeletePending = st.st_nlink == 0;
        standard->Directory = S_ISDIR(st.st_mode);
    } else if (infoClass == 9 && size >= sizeof(FILE_ATTRIBUTE_TAG_INFO)) {
        FILE_ATTRIBUTE_TAG_INFO *attributeTag = info;
        attributeTag->FileAttributes = attrs;
        attributeTag->ReparseTag = tag;
    } else if (infoClass == 18 && size >= sizeof(FILE_ID_INFO)) {
        FILE_ID_INFO *id = info;
        uint64_t inode = st.st_ino;
        id->VolumeSerialNumber = st.st_dev;
        memset(id->FileId, 0, sizeof id->FileId);
        memcpy(id->FileId, &inode, sizeof inode);
    } else {
        return fail(87); /* ERROR_INVALID_PARAMETER */
    }
    return 1;
}

API uint32_t GetFinalPathNameByHandleW(intptr_t handle, uint16_t *buffer, uint32_t size, uint32_t flags)
{
    char path[4096];
    uint16_t wide[4096];
    int units = fd_path(handle, path, sizeof path) == 0 ? to_utf16(path, wide, 4096) : -1;
    if (units < 0) return (uint32_t)fail_errno(errno ? errno : ENAMETOOLONG);
    if ((uint32_t)units + 1 > size) return (uint32_t)units + 1;
    memcpy(buffer, wide, (size_t)units * 2);
    buffer[units] = 0;
    return (uint32_t)units;
}

API BOOL GetVolumeInformationByHandleW(intptr_t handle, uint16_t *volumeName, uint32_t volumeNameSize,
    uint32_t *serialNumber, uint32_t *maximumComponentLength, uint32_t *fileSystemFlags,
    uint16_t *fileSystemName, uint32_t fileSystemNameSize)
{
    static const uint16_t ntfs[] = { 'N', 'T', 'F', 'S', 0 };
    struct stat st;
    if (fstat((int)handle, &st) != 0) return fail_errno(errno);
    if ((volumeName && volumeNameSize < 1) || (fileSystemName && fileSystemNameSize < 5)) return fail(234);
    if (volumeName) volumeName[0] = 0;
    if (serialNumber) *serialNumber = (uint32_t)st.st_dev;
    if (maximumComponentLength) *maximumComponentLength = 255;
    if (fileSystemFlags) *fileSystemFlags = 0;
    if (fileSystemName) memcpy(fileSystemName, ntfs, sizeof ntfs);
    return 1;
}

API BOOL FlushFileBuffers(intptr_t handle)
{
    return fsync((int)handle) == 0 ? 1 : fail_errno(errno == EBADF ? EACCES : errno);
}

API BOOL SetDefaultDllDirectories(uint32_t flags)
{
    return 1;
}
