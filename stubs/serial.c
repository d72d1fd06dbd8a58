/*
 * Stand-in for a real serial port's line control, loaded with LD_PRELOAD (see the README).
 * The adapter's stand-in serves its port as a pseudo-terminal, which refuses the modem-line
 * (DTR, RTS) and custom-speed requests that Mono's SerialPort makes; where it refuses one of
 * them, this ioctl answers success, as a serial port would. Every request is passed on first.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <string.h>
#include <sys/ioctl.h>
#include <linux/serial.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*next_ioctl)(int, unsigned long, void *);
    va_list args;
    void *argument;
    int result;

    va_start(args, request);
    argument = va_arg(args, void *);
    va_end(args);
    if (!next_ioctl)
        next_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    result = next_ioctl(fd, request, argument);
    if (result == -1 && errno == ENOTTY)
    {
        switch (request)
        {
        case TIOCGSERIAL:
            memset(argument, 0, sizeof(struct serial_struct));
            return 0;
        case TIOCMGET:
            *(int *)argument = 0;
            return 0;
        case TIOCSSERIAL:
        case TIOCMSET:
            return 0;
        }
    }
    return result;
}
