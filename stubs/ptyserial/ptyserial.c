/* Stand-in for the modem-control lines (RTS, DTR) of the units' USB serial converters, which a
 * pseudo-terminal lacks: Mono's SerialPort.Open reads and sets them (TIOCMGET/TIOCMSET), and a
 * pty refuses that with ENOTTY. Preloaded into mono, it keeps the lines per descriptor instead.
 * Built by build.sh to out/ptyserial.so; check.sh and start.sh preload it into mono. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int lines[4096];

int ioctl(int fd, unsigned long req, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, req);
    int *arg = va_arg(ap, int *);
    va_end(ap);
    if (!real)
        real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int r = real(fd, req, arg);
    if (r != -1 || errno != ENOTTY || fd < 0 || fd >= 4096)
        return r;
    switch (req) {
    case TIOCMGET: *arg = lines[fd]; return 0;
    case TIOCMSET: lines[fd] = *arg; return 0;
    case TIOCMBIS: lines[fd] |= *arg; return 0;
    case TIOCMBIC: lines[fd] &= ~*arg; return 0;
    }
    return r;
}
