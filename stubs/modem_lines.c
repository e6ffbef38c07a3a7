/* Stand-in for a modem's control lines, loaded with LD_PRELOAD into the agent's process: a
   pseudo-terminal has no DTR, RTS or other modem lines, so SerialPort.Open fails on it with
   "Inappropriate ioctl for device". Where the device refuses the modem-line ioctls, this lets
   them succeed (TIOCMGET reads no line set); every other call goes to the real ioctl. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, void *);
	va_list args;
	va_start(args, request);
	void *arg = va_arg(args, void *);
	va_end(args);
	if (!real_ioctl)
	{
		real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
	}
	int result = real_ioctl(fd, request, arg);
	if (result == -1 && errno == ENOTTY
		&& (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
	{
		if (request == TIOCMGET)
		{
			*(int *)arg = 0;
		}
		return 0;
	}
	return result;
}
