/*
 * Stand-in for the modem lines and output queue of a USB serial port, for the pseudo-terminal
 * of stubs/lens_driver_board.py. Built as a shared object and loaded into Mono with LD_PRELOAD:
 *   gcc -shared -fPIC -o stubs/modem_lines.so stubs/modem_lines.c -ldl
 * A pty has no modem lines, so Mono's SerialPort fails to open it (TIOCMGET gives ENOTTY); here
 * the modem line ioctls succeed on a pty. Mono's DiscardOutBuffer (tcflush TCOFLUSH) would throw
 * away bytes the board has not read yet, which a USB port has already sent; on a pty it does
 * nothing. Every other call, and every other device, goes to the C library as usual.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>
#include <termios.h>

static int is_pty(int fd)
{
	struct stat st;
	/* Unix98 pty slaves have the device majors 136 to 143. */
	return fstat(fd, &st) == 0 && S_ISCHR(st.st_mode) && major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143;
}

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, void *);
	va_list args;
	void *argument;

	va_start(args, request);
	argument = va_arg(args, void *);
	va_end(args);
	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");

	if (is_pty(fd)) {
		switch (request) {
		case TIOCMGET:
			/* The board is there: data set ready, clear to send, carrier detected. */
			*(int *)argument = TIOCM_DSR | TIOCM_CTS | TIOCM_CAR;
			return 0;
		case TIOCMSET:
		case TIOCMBIS:
		case TIOCMBIC:
			return 0;
		}
	}
	return real_ioctl(fd, request, argument);
}

int tcflush(int fd, int queue_selector)
{
	static int (*real_tcflush)(int, int);

	if (!real_tcflush)
		real_tcflush = (int (*)(int, int))dlsym(RTLD_NEXT, "tcflush");
	if (queue_selector == TCOFLUSH && is_pty(fd))
		return 0;
	return real_tcflush(fd, queue_selector);
}
