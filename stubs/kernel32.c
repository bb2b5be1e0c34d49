/* Stand-in for Windows' IsBadWritePtr from kernel32.dll. It probes for real, as Windows does, by
   reading the bytes and writing them back: the kernel copies them through a pipe, so a block that
   cannot be read or written fails with EFAULT instead of faulting the process. */
#include <unistd.h>

int IsBadWritePtr(void *pointer, unsigned int size)
{
    int fds[2];
    int bad;
    if (pointer == NULL || pipe(fds) != 0)
    {
        return 1;
    }
    bad = write(fds[1], pointer, size) != (ssize_t)size || read(fds[0], pointer, size) != (ssize_t)size;
    close(fds[0]);
    close(fds[1]);
    return bad;
}
