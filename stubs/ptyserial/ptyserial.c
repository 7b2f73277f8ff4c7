/*
 * Stand-in for the modem-control lines (DTR, RTS, ...) of a serial port, which a pty lacks: Linux
 * answers TIOCMGET and TIOCMSET on a pty with ENOTTY, and Mono's SerialPort.Open, which sets DTR
 * and RTS through them (MonoPosixHelper's set_signal), then fails. Here a tty that answers so keeps
 * the lines set on it instead, as a port with nothing wired to its lines. Every other ioctl goes on
 * unchanged. Loaded with LD_PRELOAD into the Mono process that opens the port (run.sh), so that a
 * lane's COM port can be the pty of the speed-sensor stand-in (stubs/SpeedSensor).
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

#define MAX_FD 4096

/* The lines last set on each pty, by descriptor. */
static int m_lines[MAX_FD];

__attribute__((visibility("default"))) int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, void *);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real)
        real = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int ret = real(fd, request, arg);
    if (ret == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET)
        && fd >= 0 && fd < MAX_FD && isatty(fd))
    {
        if (request == TIOCMGET)
            *(int *)arg = m_lines[fd];
        else
            m_lines[fd] = *(int *)arg;
        return 0;
    }
    return ret;
}
