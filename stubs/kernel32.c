/* Stand-in for Windows' kernel32, which Linux lacks: the calls that zjobvalidator makes, with the
 * signatures that FileHandler declares, done over POSIX. A handle is the file descriptor; -1 is the
 * invalid handle. A name under \\.\pipe\ is the Windows pipe namespace: it reaches the AF_UNIX
 * stream socket bound to the Linux abstract address named by the rest of the name. */
#include <fcntl.h>
#include <stddef.h>
#include <stdint.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>

static const char pipe_prefix[] = "\\\\.\\pipe\\";

static intptr_t connect_pipe(const char *name)
{
    struct sockaddr_un address = { .sun_family = AF_UNIX };
    size_t length = strlen(name);
    int fd;

    if (length + 1 > sizeof address.sun_path)
        return -1;
    memcpy(address.sun_path + 1, name, length);
    fd = socket(AF_UNIX, SOCK_STREAM, 0);
    if (fd >= 0 && connect(fd, (struct sockaddr *)&address,
                           offsetof(struct sockaddr_un, sun_path) + 1 + length) != 0) {
        close(fd);
        return -1;
    }
    return fd;
}

/* The program always asks for GENERIC_READ | GENERIC_WRITE and OPEN_EXISTING: a file is opened
 * for reading and writing, and a missing one is never created. */
intptr_t CreateFile(const char *FileName, uint32_t DesiredAccess, uint32_t ShareMode,
                    uint32_t SecurityAttributes, uint32_t CreationDisposition,
                    uint32_t FlagsAndAttributes, int32_t hTemplateFile)
{
    if (strncmp(FileName, pipe_prefix, sizeof pipe_prefix - 1) == 0)
        return connect_pipe(FileName + sizeof pipe_prefix - 1);
    return open(FileName, O_RDWR);
}

int WriteFile(intptr_t hFile, const void *pBuffer, int32_t NumberOfBytesToWrite,
              int32_t *pNumberOfBytesWritten, int32_t Overlapped)
{
    ssize_t written = write((int)hFile, pBuffer, (size_t)NumberOfBytesToWrite);

    *pNumberOfBytesWritten = written < 0 ? 0 : (int32_t)written;
    return written >= 0;
}

int DeleteFile(const char *FileName)
{
    return unlink(FileName) == 0;
}
