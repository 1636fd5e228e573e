/* Stand-in part of the serial printer (used with LD_PRELOAD): the serial port of a test printer
 * here is a pty from socat, on which the modem-line ioctls that Mono's SerialPort makes
 * (TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC) fail with ENOTTY. This shim answers them as a port
 * with its lines up would; every other ioctl goes to the system unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long req, ...)
{
    static int (*sys_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int r;
    va_start(ap, req);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!sys_ioctl) sys_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    r = sys_ioctl(fd, req, arg);
    if (r < 0 && (errno == ENOTTY || errno == EINVAL)
        && (req == TIOCMGET || req == TIOCMSET || req == TIOCMBIS || req == TIOCMBIC))
    {
        if (req == TIOCMGET && arg) *(int *)arg = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
        errno = 0;
        return 0;
    }
    return r;
}
