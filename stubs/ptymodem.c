/* Stand-in for a serial port's modem lines, part of the FT-991A's stand-in (see README).
 * A pseudo-terminal has no DTR/RTS lines, so the host's SerialPort.Open fails with ENOTTY
 * ("Inappropriate ioctl for device") when it raises them. Preloaded into the host (LD_PRELOAD),
 * this answers TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC only where the device itself says ENOTTY,
 * keeping the lines' state for the process. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int modem_lines;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    int saved = errno;
    int rc = real_ioctl(fd, request, arg);
    if (rc != -1 || errno != ENOTTY)
        return rc;
    switch (request) {
    case TIOCMGET: *(int *)arg = modem_lines; break;
    case TIOCMSET: modem_lines = *(int *)arg; break;
    case TIOCMBIS: modem_lines |= *(int *)arg; break;
    case TIOCMBIC: modem_lines &= ~*(int *)arg; break;
    default: return rc;
    }
    errno = saved;
    return 0;
}
