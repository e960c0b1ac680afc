/* Stands in for the modem-control lines (DTR, RTS, CTS, ...) of a real serial port on a pseudo-terminal.
 * Mono's SerialPort sets DTR and RTS when it opens a port; a pty has no such lines and the ioctl fails
 * with ENOTTY, so Open throws. Preloaded (LD_PRELOAD), this lets those ioctls succeed on a pty with all
 * lines low, so the program's serial code runs on a socat pty pair. Everything else goes to libc. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long req, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, req);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real)
        real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int r = real(fd, req, arg);
    if (r == -1 && errno == ENOTTY && (req == TIOCMGET || req == TIOCMSET || req == TIOCMBIS || req == TIOCMBIC)) {
        if (req == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return r;
}
