/*
 * A stand-in for ntdll.dll on Linux, so that Tidy.Windows runs on real folders here. It is not
 * Windows: it holds only the four functions Tidy.Windows calls, over POSIX calls, and a handle is
 * a file descriptor (which .NET closes with close()). What it reports in place of Windows:
 * - NtCreateFile opens relative to RootDirectory with openat, or, with no RootDirectory, the path
 *   after a leading \??\ (a POSIX path here). Names match case-sensitively; share modes are
 *   ignored, so no sharing violation is ever reported. A handle asked for no listing or adding
 *   rights is an O_PATH descriptor; FILE_OPEN_REPARSE_POINT opens a symbolic link itself.
 *   FILE_OPEN_IF creates only folders (mkdirat), the only thing Tidy.Windows creates.
 * - NtSetInformationFile renames with renameat2 (RENAME_NOREPLACE unless ReplaceIfExists) from
 *   the handle's /proc/self/fd path, and FileDispositionInformation deletes at once (rmdir or
 *   unlink) rather than when the last handle closes.
 * - NtQueryVolumeInformationFile reports a disk, remote only on NFS or SMB mounts.
 * - Statuses come from errno through the table in winapi.h.
 */
#include "winapi.h"
#include <fcntl.h>
#include <stdio.h>
#include <sys/vfs.h>

#define FILE_LIST_DIRECTORY 0x1u
#define FILE_ADD_FILE 0x2u
#define FILE_OPEN_IF 3u
#define FILE_DIRECTORY_FILE 0x1u
#define FILE_NON_DIRECTORY_FILE 0x40u
#define FILE_OPEN_REPARSE_POINT 0x200000u
#define STATUS_NOT_A_DIRECTORY 0xC0000103u
#define STATUS_FILE_IS_A_DIRECTORY 0xC00000BAu
#define STATUS_OBJECT_NAME_INVALID 0xC0000033u
#define STATUS_INVALID_INFO_CLASS 0xC0000003u

typedef struct { uint16_t Length, MaximumLength; uint16_t *Buffer; } UNICODE_STRING;
typedef struct {
    uint32_t Length; intptr_t RootDirectory; UNICODE_STRING *ObjectName;
    uint32_t Attributes; void *SecurityDescriptor, *SecurityQualityOfService;
} OBJECT_ATTRIBUTES;
typedef struct { intptr_t Status; uintptr_t Information; } IO_STATUS_BLOCK;
typedef struct { uint8_t ReplaceIfExists; intptr_t RootDirectory; uint32_t FileNameLength; uint16_t FileName[]; } FILE_RENAME_INFORMATION;
typedef struct { uint32_t DeviceType, Characteristics; } FILE_FS_DEVICE_INFORMATION;

static int32_t fail(int err) { return (int32_t)errors[error_index(err)].status; }

API uint32_t RtlNtStatusToDosError(int32_t status)
{
    static const struct { uint32_t status, win32; } extra[] = {
        { STATUS_OBJECT_NAME_INVALID, 123 }, { 0xC000003A, 3 }, { 0xC000003B, 161 }, { 0xC0000054, 33 },
        { 0xC0000056, 5 }, { 0xC0000121, 5 }, { 0xC0000123, 5 }, { STATUS_INVALID_INFO_CLASS, 87 },
    };
    if (status >= 0) return 0;
    for (size_t i = 0; i < sizeof errors / sizeof *errors; i++)
        if (errors[i].status == (uint32_t)status) return errors[i].win32;
    for (size_t i = 0; i < sizeof extra / sizeof *extra; i++)
        if (extra[i].status == (uint32_t)status) return extra[i].win32;
    return 317; /* ERROR_MR_MID_NOT_FOUND, as Windows answers for a status it does not know */
}

API int32_t NtCreateFile(intptr_t *handle, uint32_t access, OBJECT_ATTRIBUTES *attrs, IO_STATUS_BLOCK *iosb,
    int64_t *allocation, uint32_t fileAttributes, uint32_t share, uint32_t disposition, uint32_t options,
    void *ea, uint32_t eaLength)
{
    char name[4096];
    const uint16_t *units = attrs->ObjectName->Buffer;
    size_t count = attrs->ObjectName->Length / 2;
    int dir = attrs->RootDirectory ? (int)attrs->RootDirectory : AT_FDCWD;
    *handle = -1;
    if (!attrs->RootDirectory && count >= 4 && units[0] == '\\' && units[1] == '?' && units[2] == '?' && units[3] == '\\')
        units += 4, count -= 4;
    if (to_utf8(units, count, name, sizeof name) < 0) return (int32_t)STATUS_OBJECT_NAME_INVALID;
    if (!name[0]) strcpy(name, ".");

    int created = disposition == FILE_OPEN_IF && mkdirat(dir, name, 0777) == 0;
    if (disposition == FILE_OPEN_IF && !created && errno != EEXIST) return fail(errno);
    int flags = O_CLOEXEC | O_NONBLOCK | ((access & (FILE_LIST_DIRECTORY | FILE_ADD_FILE)) ? O_RDONLY : O_PATH)
        | ((options & FILE_DIRECTORY_FILE) ? O_DIRECTORY : 0) | ((options & FILE_OPEN_REPARSE_POINT) ? O_NOFOLLOW : 0);
    int fd = openat(dir, name, flags);
    if (fd < 0 && errno == ELOOP && (flags & O_NOFOLLOW))
        fd = openat(dir, name, O_CLOEXEC | O_PATH | O_NOFOLLOW); /* the symbolic link itself */
    if (fd < 0) return fail(errno);
    if (fd == 0) { fd = fcntl(0, F_DUPFD_CLOEXEC, 3); close(0); } /* 0 is an invalid handle to .NET */

    struct stat st;
    int32_t status = 0;
    if (fstat(fd, &st) != 0) status = fail(errno);
    else if ((options & FILE_DIRECTORY_FILE) && !S_ISDIR(st.st_mode) && !S_ISLNK(st.st_mode)) status = (int32_t)STATUS_NOT_A_DIRECTORY;
    else if ((options & FILE_NON_DIRECTORY_FILE) && S_ISDIR(st.st_mode)) status = (int32_t)STATUS_FILE_IS_A_DIRECTORY;
    if (status < 0) { close(fd); return status; }
    *handle = fd;
    iosb->Status = 0;
    iosb->Information = created ? 2 /* FILE_CREATED */ : 1 /* FILE_OPENED */;
    return 0;
}

API int32_t NtSetInformationFile(intptr_t handle, IO_STATUS_BLOCK *iosb, void *info, uint32_t length, int32_t infoClass)
{
    char path[4096], target[4096];
    struct stat st;
    if (fd_path(handle, path, sizeof path) != 0) return fail(errno);
    if (infoClass == 10) { /* FileRenameInformation */
        FILE_RENAME_INFORMATION *rename = info;
        if (to_utf8(rename->FileName, rename->FileNameLength / 2, target, sizeof target) < 0)
            return (int32_t)STATUS_OBJECT_NAME_INVALID;
        int dir = rename->RootDirectory ? (int)rename->RootDirectory : AT_FDCWD;
        if (renameat2(AT_FDCWD, path, dir, target, rename->ReplaceIfExists ? 0 : RENAME_NOREPLACE) != 0) return fail(errno);
    } else if (infoClass == 13) { /* FileDispositionInformation */
        if (!*(uint8_t *)info) return 0;
        if (fstat(handle, &st) != 0 || (S_ISDIR(st.st_mode) ? rmdir(path) : unlink(path)) != 0) return fail(errno);
    } else {
        return (int32_t)STATUS_INVALID_INFO_CLASS;
    }
    iosb->Status = 0;
    iosb->Information = 0;
    return 0;
}

API int32_t NtQueryVolumeInformationFile(intptr_t handle, IO_STATUS_BLOCK *iosb, void *info, uint32_t length, int32_t infoClass)
{
    struct statfs fs;
    if (infoClass != 4 || length < sizeof(FILE_FS_DEVICE_INFORMATION)) return (int32_t)STATUS_INVALID_INFO_CLASS;
    if (fstatfs(handle, &fs) != 0) return fail(errno);
    FILE_FS_DEVICE_INFORMATION *device = info;
    device->DeviceType = 7; /* FILE_DEVICE_DISK */
    device->Characteristics = fs.f_type == 0x6969 || fs.f_type == 0x517B || fs.f_type == (long)0xFF534D42
        || fs.f_type == (long)0xFE534D42 ? 0x10 /* FILE_REMOTE_DEVICE: NFS, SMB, CIFS, SMB2 */ : 0;
    iosb->Status = 0;
    iosb->Information = sizeof *device;
    return 0;
}
