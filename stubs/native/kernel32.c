/*
 * Stand-in for the two kernel32.dll calls that ProcessMemory makes, built as libkernel32.dll.so
 * for Linux. A process handle is the process ID; memory is read with process_vm_readv. The
 * last error is left in errno, which is what Marshal.GetLastWin32Error returns on Linux.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <sys/uio.h>
#include <unistd.h>

#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_PARAMETER 87

/* A handle when this user may read the process's memory; 0 and the reason otherwise. */
intptr_t OpenProcess(uint32_t access, int inherit, int pid)
{
    (void)access;
    (void)inherit;
    char path[64];
    snprintf(path, sizeof path, "/proc/%d/mem", pid);
    int fd = pid > 0 ? open(path, O_RDONLY) : -1;
    if (fd < 0)
    {
        errno = pid > 0 && (errno == EACCES || errno == EPERM) ? ERROR_ACCESS_DENIED : ERROR_INVALID_PARAMETER;
        return 0;
    }
    close(fd);
    return pid;
}

/* True, with *read equal to size, only when the whole range was read. */
int ReadProcessMemory(intptr_t process, const void *address, void *buffer, size_t size, size_t *read)
{
    struct iovec local = { buffer, size };
    struct iovec remote = { (void *)address, size };
    ssize_t n = process_vm_readv((pid_t)process, &local, 1, &remote, 1, 0);
    if (read)
        *read = n < 0 ? 0 : (size_t)n;
    return n >= 0 && (size_t)n == size;
}
