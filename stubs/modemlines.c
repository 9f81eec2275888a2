/* Stand-in for a serial port's modem lines on a pseudo-terminal, which has none: an LD_PRELOAD
 * library, no part of the program. It wraps ioctl; the real call goes first, and only where it
 * fails with ENOTTY for TIOCMGET, TIOCMSET, TIOCMBIS or TIOCMBIC are the lines the program sets
 * (DTR, RTS) kept here, and TIOCMGET answered with those plus the CTS, DSR and CD bits read as a
 * number from the file named by RIG_LINES, which stubs/rig.py writes. A real serial port never
 * reaches the fallback.
 * Build: gcc -shared -fPIC -o stubs/modemlines.so stubs/modemlines.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/ioctl.h>

static int setLines;

static int rigLines(void)
{
    const char *path = getenv("RIG_LINES");
    FILE *file = path ? fopen(path, "r") : NULL;
    char text[32] = "0";
    if (file)
    {
        if (!fgets(text, sizeof text, file))
        {
            text[0] = '\0';
        }
        fclose(file);
    }
    return (int)strtol(text, NULL, 0) & (TIOCM_CTS | TIOCM_CAR | TIOCM_DSR);
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*realIoctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    int *bits = va_arg(args, int *);
    va_end(args);

    if (!realIoctl)
    {
        realIoctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    }
    int result = realIoctl(fd, request, bits);
    if (result != -1 || errno != ENOTTY)
    {
        return result;
    }

    switch (request)
    {
        case TIOCMGET:
            *bits = setLines | rigLines();
            return 0;
        case TIOCMSET:
            setLines = *bits & (TIOCM_DTR | TIOCM_RTS);
            return 0;
        case TIOCMBIS:
            setLines |= *bits & (TIOCM_DTR | TIOCM_RTS);
            return 0;
        case TIOCMBIC:
            setLines &= ~*bits;
            return 0;
        default:
            return result;
    }
}
