/*
 * Stand-in for the modem lines (DTR, RTS, ...) of a serial port, which a pseudo-terminal lacks.
 * .NET's SerialPort throws when it sets DtrEnable/RtsEnable on a pty, because the kernel refuses
 * the modem-line ioctls there with ENOTTY. Loaded with LD_PRELOAD, this makes those four ioctls
 * succeed on a terminal that refuses them (TIOCMGET reports no line set) and changes nothing else.
 *
 *   cc -shared -fPIC -o libptymodem.so ptymodem.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int rc = real_ioctl(fd, request, arg);
    if (rc == -1 && errno == ENOTTY && isatty(fd) &&
        (request == TIOCMBIS || request == TIOCMBIC || request == TIOCMSET || request == TIOCMGET)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        errno = 0;
        return 0;
    }
    return rc;
}
