/* Stand-in for the modem lines (DTR, RTS) of a serial customer display on a socat pseudo-terminal.
 * Mono 6.8's SerialPort.Open sets DTR/RTS with ioctl TIOCMGET/TIOCMSET; a pseudo-terminal has no
 * modem lines and newer kernels answer ENOTTY, which that Mono takes as an error (later Mono versions
 * take it as success). Preloaded into FrontHost (LD_PRELOAD), this answers those ioctls as a port
 * with all lines off; every other ioctl goes to the C library.
 *   gcc -shared -fPIC -o pty-modem-lines.so pty-modem-lines.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, void *);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real) real = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int result = real(fd, request, arg);
    if (result == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET) *(int *)arg = 0;
        return 0;
    }
    return result;
}
