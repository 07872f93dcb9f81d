/* Modem-line shim for the virtual serial ports, preloaded by stubs/ports.sh. A pty has no modem lines
   and answers ENOTTY (EINVAL on older kernels) to TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC, so .NET's
   SerialPort.Open fails when it sets DTR and RTS. This wraps ioctl and turns those answers into
   success; TIOCMGET then reports no line set. Every other call is passed on unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    int result = real_ioctl(fd, request, arg);
    if (result == -1 && (errno == ENOTTY || errno == EINVAL) &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
