/*
 * Stand-in for a serial adapter's modem lines (DTR, RTS and the others) on a Linux pseudo-terminal.
 * A pseudo-terminal answers ENOTTY to TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC, so that Mono's
 * SerialPort.Open, DtrEnable and RtsEnable throw. Loaded with LD_PRELOAD, this lets those four calls
 * succeed on a terminal that refuses them, keeping the bits per descriptor; every other call goes to libc.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

#define MAX_DESCRIPTORS 4096

static int modemLines[MAX_DESCRIPTORS];

// Passes the call to libc, and keeps the modem lines itself where the terminal has none
int ioctl(int fd, unsigned long request, ...)
{
    static int (*libcIoctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *argument = va_arg(args, void *);
    va_end(args);

    if (!libcIoctl)
    {
        libcIoctl = dlsym(RTLD_NEXT, "ioctl");
    }
    int result = libcIoctl(fd, request, argument);
    if (result == -1 && errno == ENOTTY && fd >= 0 && fd < MAX_DESCRIPTORS && isatty(fd))
    {
        int *bits = argument;
        switch (request)
        {
            case TIOCMGET:
                *bits = modemLines[fd];
                return 0;
            case TIOCMSET:
                modemLines[fd] = *bits;
                return 0;
            case TIOCMBIS:
                modemLines[fd] |= *bits;
                return 0;
            case TIOCMBIC:
                modemLines[fd] &= ~*bits;
                return 0;
        }
    }
    return result;
}
