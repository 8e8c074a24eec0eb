/*
 * Stand-in for the few kernel32.dll and shell32.dll calls GaltaLia makes, so that it runs under
 * Mono on Linux. Not part of the program on Windows: App.config maps these DLL names here only
 * when os="!windows". Built by setup.sh (gcc -shared) into stubs/libwinstub.so.
 *
 * Paths arrive as Windows UTF-16 strings; '\' becomes '/'. A handle is the POSIX file descriptor,
 * as Mono's own file handles are. A named stream "f:Zone.Identifier" (an NTFS alternate data stream)
 * is kept as the extended attribute "user.Zone.Identifier" of f, so it moves with f as the stream
 * does on Windows; its handles are numbered from STREAM_BASE.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/xattr.h>
#include <time.h>
#include <unistd.h>

typedef uint16_t wchar16;

/* A failure returns 0 (or -1 for a handle) and leaves errno set: Mono reads errno as the Win32 error. */

/* UTF-16 Windows path to a UTF-8 Linux path; the caller frees it. */
static char *path_of(const wchar16 *w)
{
    size_t n = 0;
    while (w[n]) n++;
    char *out = malloc(n * 3 + 1), *o = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c == '\\') c = '/';
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = 0xC0 | (c >> 6); *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | (c >> 12); *o++ = 0x80 | ((c >> 6) & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | (c >> 18); *o++ = 0x80 | ((c >> 12) & 0x3F); *o++ = 0x80 | ((c >> 6) & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0;
    return out;
}

#define STREAM_BASE 0x40000000
static struct stream { int used, writing; char *file, *attr, *data; size_t len, pos; } streams[64];

/* A path whose last part holds ':' names a stream: open it as an extended attribute. */
static intptr_t open_stream(char *p, uint32_t access, uint32_t creation)
{
    char *slash = strrchr(p, '/'), *colon = strchr(slash ? slash : p, ':');
    if (!colon) return 0;
    int i = 0;
    while (i < 64 && streams[i].used) i++;
    if (i == 64) { errno = EMFILE; return -1; }
    struct stream *st = &streams[i];
    *colon = 0;
    st->writing = (access & 0x40000000u) != 0;
    st->len = st->pos = 0;
    st->data = NULL;
    st->attr = malloc(strlen(colon + 1) + 6);
    strcpy(st->attr, "user."); strcat(st->attr, colon + 1);
    if (!st->writing || creation != 2) {
        ssize_t n = getxattr(p, st->attr, NULL, 0);
        if (n < 0) { if (errno == ENODATA) errno = ENOENT; free(st->attr); return -1; }
        st->data = malloc(n ? n : 1);
        n = getxattr(p, st->attr, st->data, n);
        if (n < 0) { free(st->data); free(st->attr); return -1; }
        st->len = n;
    }
    st->file = strdup(p);
    st->used = 1;
    return STREAM_BASE + i;
}

static struct stream *stream_of(intptr_t h)
{
    return h >= STREAM_BASE && h < STREAM_BASE + 64 && streams[h - STREAM_BASE].used ? &streams[h - STREAM_BASE] : NULL;
}

int AttachConsole(int pid) { (void)pid; return 1; }

intptr_t CreateFileW(const wchar16 *name, uint32_t access, uint32_t share, void *sec,
                     uint32_t creation, uint32_t flags, void *tmpl)
{
    (void)share; (void)sec; (void)flags; (void)tmpl;
    char *p = path_of(name);
    intptr_t st = open_stream(p, access, creation);
    if (st != 0) { int e = errno; free(p); errno = e; return st; }
    int mode = (access & 0x80000000u) && (access & 0x40000000u) ? O_RDWR
             : (access & 0x40000000u) ? O_WRONLY : O_RDONLY;
    if (creation == 2) mode |= O_CREAT | O_TRUNC;      /* CREATE_ALWAYS */
    else if (creation == 1) mode |= O_CREAT | O_EXCL;  /* CREATE_NEW */
    int fd = open(p, mode | O_CLOEXEC, 0666);
    free(p);
    if (fd < 0) return -1;
    return fd;
}


int ReadFile(intptr_t h, void *buf, int count, int *done, void *overlapped)
{
    (void)overlapped;
    struct stream *st = stream_of(h);
    if (st) {
        size_t n = st->len - st->pos < (size_t)count ? st->len - st->pos : (size_t)count;
        memcpy(buf, st->data + st->pos, n);
        st->pos += n;
        *done = (int)n;
        return 1;
    }
    ssize_t n = read((int)h, buf, count);
    *done = n < 0 ? 0 : (int)n;
    return n < 0 ? 0 : 1;
}

int WriteFile(intptr_t h, const void *buf, int count, int *done, void *overlapped)
{
    (void)overlapped;
    struct stream *st = stream_of(h);
    if (st) {
        st->data = realloc(st->data, st->len + count + 1);
        memcpy(st->data + st->len, buf, count);
        st->len += count;
        *done = count;
        return 1;
    }
    ssize_t n = write((int)h, buf, count);
    *done = n < 0 ? 0 : (int)n;
    return n < 0 ? 0 : 1;
}

int CloseHandle(intptr_t h)
{
    struct stream *st = stream_of(h);
    if (!st) return close((int)h) == 0 ? 1 : 0;
    int ok = !st->writing || setxattr(st->file, st->attr, st->data ? st->data : "", st->len, 0) == 0;
    free(st->file); free(st->attr); free(st->data);
    st->used = 0;
    return ok;
}

/* FILETIME (100 ns since 1601) of the last write, set through the descriptor. */
int SetFileTime(intptr_t h, const int64_t *creation, const int64_t *access, const int64_t *write)
{
    (void)creation; (void)access;
    if (!write) return 1;
    int64_t t = *write - 116444736000000000LL;
    struct timespec ts[2];
    ts[0].tv_sec = 0; ts[0].tv_nsec = UTIME_OMIT;
    ts[1].tv_sec = t / 10000000; ts[1].tv_nsec = (t % 10000000) * 100;
    if (ts[1].tv_nsec < 0) { ts[1].tv_nsec += 1000000000; ts[1].tv_sec--; }
    return futimens((int)h, ts) == 0 ? 1 : 0;
}

int CreateDirectoryW(const wchar16 *name, void *sec)
{
    (void)sec;
    char *p = path_of(name);
    int r = mkdir(p, 0777);
    free(p);
    return r == 0 ? 1 : 0;
}

int DeleteFileW(const wchar16 *name)
{
    char *p = path_of(name);
    int r = unlink(p);
    free(p);
    return r == 0 ? 1 : 0;
}

struct by_handle_info {
    uint32_t attributes;
    int64_t creation, access, write;
    uint32_t volume, size_high, size_low, links, index_high, index_low;
} __attribute__((packed, aligned(4)));

int GetFileInformationByHandle(intptr_t h, struct by_handle_info *info)
{
    struct stat st;
    if (fstat((int)h, &st) != 0) return 0;
    memset(info, 0, sizeof *info);
    info->links = (uint32_t)st.st_nlink;
    return 1;
}

struct find_data {
    uint32_t attributes;
    int64_t creation, access, write;
    uint32_t size_high, size_low, reserved0, reserved1;
    wchar16 name[260], alt_name[14];
} __attribute__((packed, aligned(4)));

/* Only what IsNameSurrogate reads: a symlink is a reparse point tagged IO_REPARSE_TAG_SYMLINK. */
intptr_t FindFirstFileW(const wchar16 *name, struct find_data *d)
{
    struct stat st;
    char *p = path_of(name);
    int r = lstat(p, &st);
    free(p);
    if (r != 0) return -1;
    memset(d, 0, sizeof *d);
    d->attributes = S_ISDIR(st.st_mode) ? 0x10 : 0x80;
    if (S_ISLNK(st.st_mode)) { d->attributes |= 0x400; d->reserved0 = 0xA000000Cu; }
    return 1;
}

int FindClose(intptr_t h) { (void)h; return 1; }

/* shell32: there is no Explorer here to tell that file associations changed. */
void SHChangeNotify(int event, unsigned flags, void *a, void *b) { (void)event; (void)flags; (void)a; (void)b; }
