/*
 * LD_PRELOAD shim for the tests only, not part of the program.
 *
 * Mono 6.8's SerialPort.Open sets RTS with ioctl TIOCMGET/TIOCMSET; Linux refuses those on a
 * pseudo-terminal with ENOTTY, so the drive's stand-in (drive.py) could not be opened as a
 * serial port. Where the real ioctl fails so, the modem-line requests succeed here instead, and
 * TIOCMGET reports no lines set.
 *
 * gcc -shared -fPIC -o stubs/ptyshim.so stubs/ptyshim.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list ap;
    void *arg;
    int result;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");

    result = real_ioctl(fd, request, arg);
    if (result < 0 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        errno = 0;
        return 0;
    }
    return result;
}
