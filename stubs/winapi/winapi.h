/*
 * Shared by the ntdll and kernel32 stand-ins: the errno translation table, UTF-16 and UTF-8
 * conversion, a handle's path through /proc/self/fd, and the Windows view of a stat result
 * (attributes, reparse tag, FILETIME). A handle is a file descriptor.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <stdint.h>
#include <string.h>
#include <stdio.h>
#include <unistd.h>
#include <sys/stat.h>

#define API __attribute__((visibility("default")))

#define ATTR_READONLY 0x1u
#define ATTR_HIDDEN 0x2u
#define ATTR_DIRECTORY 0x10u
#define ATTR_ARCHIVE 0x20u
#define ATTR_REPARSE_POINT 0x400u
#define TAG_SYMLINK 0xA000000Cu

/* errno, the NTSTATUS ntdll reports for it, and the Win32 error kernel32 reports for it. */
static const struct { int err; uint32_t status; uint32_t win32; } errors[] = {
    { ENOENT, 0xC0000034, 2 },       /* object name not found, file not found */
    { ENOTDIR, 0xC0000103, 267 },    /* not a directory, ERROR_DIRECTORY */
    { EACCES, 0xC0000022, 5 },       /* access denied */
    { EPERM, 0xC0000022, 5 },
    { EEXIST, 0xC0000035, 183 },     /* object name collision, already exists */
    { EXDEV, 0xC00000D4, 17 },       /* not same device */
    { ENOTEMPTY, 0xC0000101, 145 },  /* directory not empty */
    { ENAMETOOLONG, 0xC0000106, 206 },
    { EISDIR, 0xC00000BA, 5 },       /* file is a directory */
    { EBUSY, 0xC0000043, 32 },       /* sharing violation */
    { 0, 0xC0000001, 31 },           /* anything else: unsuccessful, general failure */
};

static int error_index(int err)
{
    int i = 0;
    while (errors[i].err != 0 && errors[i].err != err) i++;
    return i;
}

/* UTF-16 (count units) to NUL-terminated UTF-8; returns -1 when it does not fit or is unpaired. */
static int to_utf8(const uint16_t *in, size_t count, char *out, size_t size)
{
    size_t o = 0;
    for (size_t i = 0; i < count; i++) {
        uint32_t c = in[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < count && in[i + 1] >= 0xDC00 && in[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (in[++i] - 0xDC00);
        else if (c >= 0xD800 && c < 0xE000)
            return -1;
        if (o + 5 > size) return -1;
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = (char)(0xC0 | c >> 6); out[o++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[o++] = (char)(0xE0 | c >> 12); out[o++] = (char)(0x80 | (c >> 6 & 0x3F)); out[o++] = (char)(0x80 | (c & 0x3F)); }
        else { out[o++] = (char)(0xF0 | c >> 18); out[o++] = (char)(0x80 | (c >> 12 & 0x3F)); out[o++] = (char)(0x80 | (c >> 6 & 0x3F)); out[o++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[o] = 0;
    return (int)o;
}

/* UTF-8 to UTF-16 without a terminator; returns the unit count, or -1 when it does not fit.
 * Bytes are trusted to be valid UTF-8, as Linux names normally are. */
static int to_utf16(const char *in, uint16_t *out, size_t size)
{
    size_t o = 0;
    for (const unsigned char *p = (const unsigned char *)in; *p;) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more ? 0x3F >> more : 0x7F;
        while (more-- && *p) c = c << 6 | (*p++ & 0x3F);
        if (o + 2 > size) return -1;
        if (c >= 0x10000) { c -= 0x10000; out[o++] = (uint16_t)(0xD800 | c >> 10); out[o++] = (uint16_t)(0xDC00 | (c & 0x3FF)); }
        else out[o++] = (uint16_t)c;
    }
    return (int)o;
}

/* The path the descriptor refers to now, as the kernel keeps it. */
static int fd_path(intptr_t fd, char *out, size_t size)
{
    char link[64];
    snprintf(link, sizeof link, "/proc/self/fd/%d", (int)fd);
    ssize_t n = readlink(link, out, size - 1);
    if (n < 0 || (size_t)n >= size - 1) return -1;
    out[n] = 0;
    return 0;
}

/* Dot names are hidden, entries without owner write permission read-only; a symbolic link is a
 * reparse point with the symlink tag, and any other non-file, non-folder entry a reparse point
 * with no tag. */
static uint32_t attributes(const struct stat *st, const char *name, uint32_t *tag)
{
    const char *base = strrchr(name, '/');
    uint32_t a = S_ISDIR(st->st_mode) ? ATTR_DIRECTORY : S_ISREG(st->st_mode) ? ATTR_ARCHIVE : ATTR_REPARSE_POINT;
    *tag = S_ISLNK(st->st_mode) ? TAG_SYMLINK : 0;
    if ((base ? base[1] : name[0]) == '.') a |= ATTR_HIDDEN;
    if (!(st->st_mode & S_IWUSR)) a |= ATTR_READONLY;
    return a;
}

/* 100-nanosecond intervals since 1601-01-01 UTC. */
static int64_t filetime(struct timespec t)
{
    return (int64_t)t.tv_sec * 10000000 + t.tv_nsec / 100 + 116444736000000000LL;
}
