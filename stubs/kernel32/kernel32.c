/*
 * Stand-in for the three kernel32.dll calls of VerifiedDeleteFile (src/Program.cs), for running
 * FreeHelper.exe under Mono on Linux: CreateFileW, GetFileInformationByHandleEx and
 * SetFileInformationByHandle. FreeHelper.exe.config maps kernel32.dll to this library. Errors are
 * left in errno, which Mono reads as the last Win32 error.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include <mono/metadata/appdomain.h>
#include <mono/metadata/class.h>
#include <mono/metadata/debug-helpers.h>
#include <mono/metadata/object.h>

#define INVALID_HANDLE ((void *)(intptr_t)-1)

typedef struct { uint32_t FileAttributes; uint32_t ReparseTag; } FileAttributeTagInfo;
typedef struct { uint8_t DeleteFile; } FileDispositionInfo;

/* Names removed by a delete mark, so that a cancel can put the file back under its name. */
typedef struct { int fd; dev_t dev; ino_t ino; char path[4096]; } Marked;
static Marked marked[16];

/* Opens the file behind an O_PATH descriptor through Mono's own MonoIO.Open, so that FileStream
 * accepts the handle and Mono enforces the share mode against its other opens. */
static void *mono_open(int path_fd, uint32_t share)
{
    static MonoMethod *open_method;
    MonoDomain *domain = mono_domain_get();
    if (!open_method) {
        MonoClass *monoio = mono_class_from_name(mono_get_corlib(), "System.IO", "MonoIO");
        MonoMethodDesc *desc = mono_method_desc_new("System.IO.MonoIO:Open(string,System.IO.FileMode,"
            "System.IO.FileAccess,System.IO.FileShare,System.IO.FileOptions,System.IO.MonoIOError&)", 1);
        open_method = mono_method_desc_search_in_class(desc, monoio);
        mono_method_desc_free(desc);
        if (!open_method) {
            errno = ENOSYS;
            return INVALID_HANDLE;
        }
    }
    char name[64];
    snprintf(name, sizeof name, "/proc/self/fd/%d", path_fd);
    int32_t mode = 3 /* FileMode.Open */, access = 1 /* FileAccess.Read */, options = 0, error = 0;
    int32_t file_share = (int32_t)(share & 7);
    void *args[] = { mono_string_new(domain, name), &mode, &access, &file_share, &options, &error };
    MonoObject *exception = NULL;
    MonoObject *result = mono_runtime_invoke(open_method, NULL, args, &exception);
    if (exception || !result) {
        errno = EIO;
        return INVALID_HANDLE;
    }
    void *handle = *(void **)mono_object_unbox(result);
    if (handle == INVALID_HANDLE) errno = error ? error : EIO;
    return handle;
}

void *CreateFileW(const mono_unichar2 *file_name, uint32_t desired_access, uint32_t share_mode,
                  void *security_attributes, uint32_t creation_disposition, uint32_t flags_and_attributes,
                  void *template_file)
{
    (void)desired_access; (void)security_attributes; (void)creation_disposition;
    (void)flags_and_attributes; (void)template_file;
    char *path = mono_string_to_utf8(mono_string_from_utf16((mono_unichar2 *)file_name));
    /* The object at the path itself, not what a final link points to. */
    int fd = open(path, O_PATH | O_NOFOLLOW | O_CLOEXEC);
    mono_free(path);
    if (fd < 0) return INVALID_HANDLE;
    struct stat status;
    if (fstat(fd, &status) != 0) {
        int error = errno;
        close(fd);
        errno = error;
        return INVALID_HANDLE;
    }
    /* A directory or a link keeps the O_PATH descriptor, and the attribute check refuses it. */
    if (!S_ISREG(status.st_mode)) return (void *)(intptr_t)fd;
    void *handle = mono_open(fd, share_mode);
    int error = errno;
    close(fd);
    errno = error;
    return handle;
}

int GetFileInformationByHandleEx(void *file, int information_class, FileAttributeTagInfo *information,
                                 uint32_t buffer_size)
{
    struct stat status;
    if (information_class != 9 || buffer_size < sizeof *information) {
        errno = EINVAL;
        return 0;
    }
    if (fstat((int)(intptr_t)file, &status) != 0) return 0;
    information->ReparseTag = 0;
    if (S_ISDIR(status.st_mode)) information->FileAttributes = 0x10;
    else if (S_ISLNK(status.st_mode)) information->FileAttributes = 0x400;
    else information->FileAttributes = 0x80;
    return 1;
}

/* Writes the still-open file back under the name that its delete mark removed. */
static int restore(int fd, const char *path, mode_t mode)
{
    int output = open(path, O_WRONLY | O_CREAT | O_EXCL | O_CLOEXEC, mode & 07777);
    if (output < 0) return 0;
    char buffer[4096];
    off_t offset = 0;
    ssize_t count;
    while ((count = pread(fd, buffer, sizeof buffer, offset)) > 0 && write(output, buffer, (size_t)count) == count)
        offset += count;
    int error = errno;
    close(output);
    errno = error;
    return count == 0;
}

/* FileDispositionInfo only. Windows removes a marked file when its handle closes; this stand-in
 * cannot see Mono close the handle, so it removes the name at once, and a cancel writes the file
 * back from the open handle. */
int SetFileInformationByHandle(void *file, int information_class, FileDispositionInfo *information,
                               uint32_t buffer_size)
{
    int fd = (int)(intptr_t)file;
    struct stat opened, named;
    if (information_class != 4 || buffer_size < sizeof *information) {
        errno = EINVAL;
        return 0;
    }
    if (fstat(fd, &opened) != 0) return 0;
    if (!information->DeleteFile) {
        if (opened.st_nlink > 0) return 1;
        for (size_t i = 0; i < sizeof marked / sizeof marked[0]; i++) {
            if (marked[i].fd == fd && marked[i].dev == opened.st_dev && marked[i].ino == opened.st_ino) {
                marked[i].fd = -1;
                return restore(fd, marked[i].path, opened.st_mode);
            }
        }
        errno = ENOENT;
        return 0;
    }
    char link[64], path[4096];
    snprintf(link, sizeof link, "/proc/self/fd/%d", fd);
    ssize_t length = readlink(link, path, sizeof path - 1);
    if (length < 0) return 0;
    path[length] = '\0';
    /* Only while the name still leads to the opened file. */
    if (lstat(path, &named) != 0) return 0;
    if (named.st_dev != opened.st_dev || named.st_ino != opened.st_ino) {
        errno = ESTALE;
        return 0;
    }
    if (unlink(path) != 0) return 0;
    static size_t next;
    Marked *slot = &marked[next++ % (sizeof marked / sizeof marked[0])];
    slot->fd = fd;
    slot->dev = opened.st_dev;
    slot->ino = opened.st_ino;
    memcpy(slot->path, path, (size_t)length + 1);
    return 1;
}
