/*
 * Stand-in for kernel32.dll, the Windows system library, which Linux does not have: only the
 * serial and file entry points SerialComms calls, doing their work over termios. Mono loads it
 * in place of kernel32.dll through the dllmap in SerialComms.dll.config.
 *
 * Ports: "\\.\COMn" and "COMn:" open $COMPORT_DIR/COMn when COMPORT_DIR is set, else
 * /dev/ttyS<n-1>. A handle is the descriptor plus one, so it is never 0.
 *
 * A pty stands in for a port: it keeps the rate and stop bits, but neither parity nor data bits
 * other than 8, so GetCommState reads those back as none and 8.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

typedef int			BOOL;
typedef uint32_t	DWORD;
typedef intptr_t	HANDLE;

#define INVALID_HANDLE_VALUE	((HANDLE) -1)
#define MAXDWORD				0xFFFFFFFFu
#define MAX_PORTS				1024

/* Win32 structures, byte for byte: DCB 28, COMSTAT 12, COMMTIMEOUTS 20 */
typedef struct { DWORD DCBlength, BaudRate, Flags; uint16_t wReserved, XonLim, XoffLim;
				 uint8_t ByteSize, Parity, StopBits; char XonChar, XoffChar, ErrorChar, EofChar, EvtChar;
				 uint16_t wReserved1; } DCB;
typedef struct { DWORD Flags, cbInQue, cbOutQue; } COMSTAT;
typedef struct { DWORD ReadIntervalTimeout, ReadTotalTimeoutMultiplier, ReadTotalTimeoutConstant,
				 WriteTotalTimeoutMultiplier, WriteTotalTimeoutConstant; } COMMTIMEOUTS;
typedef struct { uintptr_t Internal, InternalHigh; DWORD Offset, OffsetHigh; HANDLE hEvent; } OVERLAPPED;

/* DCB bit fields */
#define F_OUTX_CTS		(1u << 2)
#define F_DTR_CONTROL	(3u << 4)
#define F_OUTX			(1u << 8)
#define F_INX			(1u << 9)
#define F_RTS_CONTROL	(3u << 12)
#define RTS_HANDSHAKE	(2u << 12)

typedef struct { DCB dcb; COMMTIMEOUTS timeouts; int dtr, rts; } PORT;

static PORT				*ports[MAX_PORTS];
static __thread DWORD	last_error;

static const struct { DWORD rate; speed_t speed; } rates[] = {
	{ 110, B110 }, { 300, B300 }, { 600, B600 }, { 1200, B1200 }, { 2400, B2400 }, { 4800, B4800 },
	{ 9600, B9600 }, { 19200, B19200 }, { 38400, B38400 }, { 57600, B57600 }, { 115200, B115200 } };

static BOOL succeed(void)	{ last_error = 0; return 1; }
static BOOL fail(int error)	{ last_error = error; return 0; }

static PORT *port_of(HANDLE h)
{
	return (h > 0 && h <= MAX_PORTS) ? ports[h - 1] : NULL;
}

static speed_t speed_of(DWORD rate)
{
	for (size_t i = 0; i < sizeof rates / sizeof rates[0]; i++)
		if (rates[i].rate == rate) return rates[i].speed;
	return 0;
}

static long now_ms(void)
{
	struct timespec ts;
	clock_gettime(CLOCK_MONOTONIC, &ts);
	return ts.tv_sec * 1000L + ts.tv_nsec / 1000000L;
}

/* Sets a modem line; a port without modem lines (a pty) keeps only the state */
static void set_line(HANDLE h, int *state, int line, int on)
{
	*state = on;
	ioctl(h - 1, on ? TIOCMBIS : TIOCMBIC, &line);
}

HANDLE CreateFile(const char *name, DWORD access, DWORD share, void *security, DWORD disposition, DWORD flags, HANDLE template_file)
{
	char		path[4096];
	unsigned	number;
	int			length = 0;
	const char	*dir = getenv("COMPORT_DIR");

	if (strncmp(name, "\\\\.\\", 4) == 0) name += 4;
	if (sscanf(name, "COM%u%n", &number, &length) != 1 || number == 0 || (name[length] && strcmp(name + length, ":")))
		return fail(ENOENT), INVALID_HANDLE_VALUE;

	if (dir) snprintf(path, sizeof path, "%s/COM%u", dir, number);
	else snprintf(path, sizeof path, "/dev/ttyS%u", number - 1);

	int fd = open(path, O_RDWR | O_NOCTTY | O_NONBLOCK);
	if (fd < 0) return fail(errno), INVALID_HANDLE_VALUE;
	if (fd >= MAX_PORTS || (share == 0 && flock(fd, LOCK_EX | LOCK_NB) < 0))
	{
		int error = (fd >= MAX_PORTS) ? EMFILE : errno;
		close(fd);
		return fail(error), INVALID_HANDLE_VALUE;
	}
	ports[fd] = calloc(1, sizeof(PORT));
	ports[fd]->dtr = ports[fd]->rts = 1;
	succeed();
	return fd + 1;
}

BOOL CloseHandle(HANDLE h)
{
	PORT *port = port_of(h);
	if (!port) return fail(EBADF);
	ports[h - 1] = NULL;
	free(port);
	return close(h - 1) ? fail(errno) : succeed();
}

/* Keeps Win32's read time-outs: interval MAXDWORD with both totals 0 returns at once, else it
   waits up to multiplier * bytes + constant ms (no limit when both are 0) */
BOOL ReadFile(HANDLE h, uint8_t *buffer, DWORD length, DWORD *read_count, OVERLAPPED *overlapped)
{
	PORT *port = port_of(h);
	if (!port) return fail(EBADF);

	COMMTIMEOUTS	*t = &port->timeouts;
	long long		wait = (long long) t->ReadTotalTimeoutMultiplier * length + t->ReadTotalTimeoutConstant;
	if (wait == 0 && t->ReadIntervalTimeout != MAXDWORD) wait = -1;
	long			deadline = now_ms() + (long) wait;
	DWORD			got = 0;

	while (got < length)
	{
		ssize_t r = read(h - 1, buffer + got, length - got);
		if (r > 0) { got += r; continue; }
		if (r < 0 && errno != EAGAIN) return fail(errno);

		long left = (wait < 0) ? -1 : deadline - now_ms();
		if (wait >= 0 && left <= 0) break;
		struct pollfd pfd = { h - 1, POLLIN, 0 };
		poll(&pfd, 1, (int) left);
	}
	*read_count = got;
	if (overlapped) { overlapped->Internal = 0; overlapped->InternalHigh = got; }
	return succeed();
}

BOOL WriteFile(HANDLE h, const uint8_t *buffer, DWORD length, DWORD *written, OVERLAPPED *overlapped)
{
	if (!port_of(h)) return fail(EBADF);

	DWORD sent = 0;
	while (sent < length)
	{
		ssize_t w = write(h - 1, buffer + sent, length - sent);
		if (w > 0) { sent += w; continue; }
		if (w < 0 && errno != EAGAIN) { *written = sent; return fail(errno); }
		struct pollfd pfd = { h - 1, POLLOUT, 0 };
		poll(&pfd, 1, -1);
	}
	*written = sent;
	if (overlapped) { overlapped->Internal = 0; overlapped->InternalHigh = sent; }
	return succeed();
}

/* Reads and writes here complete before they return, so the result is already in place */
BOOL GetOverlappedResult(HANDLE h, OVERLAPPED *overlapped, DWORD *transferred, BOOL wait)
{
	if (!port_of(h)) return fail(EBADF);
	*transferred = (DWORD) overlapped->InternalHigh;
	return succeed();
}

DWORD GetLastError(void)
{
	return last_error;
}

BOOL GetCommState(HANDLE h, DCB *dcb)
{
	PORT			*port = port_of(h);
	struct termios	tio;
	if (!port) return fail(EBADF);
	if (tcgetattr(h - 1, &tio)) return fail(errno);

	*dcb = port->dcb;
	dcb->DCBlength = sizeof(DCB);
	/* a rate termios has no constant for stays as stored */
	if (speed_of(dcb->BaudRate) || !dcb->BaudRate)
		for (size_t i = 0; i < sizeof rates / sizeof rates[0]; i++)
			if (rates[i].speed == cfgetospeed(&tio)) dcb->BaudRate = rates[i].rate;

	switch (tio.c_cflag & CSIZE) { case CS5: dcb->ByteSize = 5; break; case CS6: dcb->ByteSize = 6; break;
								   case CS7: dcb->ByteSize = 7; break; default: dcb->ByteSize = 8; }
	dcb->Parity = !(tio.c_cflag & PARENB) ? 0 : (tio.c_cflag & CMSPAR) ? ((tio.c_cflag & PARODD) ? 3 : 4)
				: ((tio.c_cflag & PARODD) ? 1 : 2);
	dcb->StopBits = !(tio.c_cflag & CSTOPB) ? 0 : (port->dcb.StopBits == 1) ? 1 : 2;

	dcb->Flags &= ~(F_OUTX_CTS | F_OUTX | F_INX);
	if (tio.c_cflag & CRTSCTS)	dcb->Flags = (dcb->Flags & ~F_RTS_CONTROL) | F_OUTX_CTS | RTS_HANDSHAKE;
	if (tio.c_iflag & IXON)		dcb->Flags |= F_OUTX;
	if (tio.c_iflag & IXOFF)	dcb->Flags |= F_INX;
	return succeed();
}

/* Raw mode; rate, data bits, parity, stop bits, RTS/CTS and XON/XOFF from the DCB */
BOOL SetCommState(HANDLE h, DCB *dcb)
{
	static const tcflag_t	sizes[] = { CS5, CS6, CS7, CS8 };
	PORT					*port = port_of(h);
	struct termios			tio;
	if (!port) return fail(EBADF);
	if (tcgetattr(h - 1, &tio)) return fail(errno);

	cfmakeraw(&tio);
	tio.c_cflag |= CLOCAL | CREAD;
	speed_t speed = speed_of(dcb->BaudRate);
	if (speed) { cfsetispeed(&tio, speed); cfsetospeed(&tio, speed); }

	tio.c_cflag &= ~(CSIZE | PARENB | PARODD | CMSPAR | CSTOPB | CRTSCTS);
	tio.c_cflag |= (dcb->ByteSize >= 5 && dcb->ByteSize <= 8) ? sizes[dcb->ByteSize - 5] : CS8;
	if (dcb->Parity)						tio.c_cflag |= PARENB;
	if (dcb->Parity == 1 || dcb->Parity == 3) tio.c_cflag |= PARODD;
	if (dcb->Parity >= 3)					tio.c_cflag |= CMSPAR;
	if (dcb->StopBits)						tio.c_cflag |= CSTOPB;
	if (dcb->Flags & F_OUTX_CTS)			tio.c_cflag |= CRTSCTS;

	tio.c_iflag &= ~(IXON | IXOFF);
	if (dcb->Flags & F_OUTX)				tio.c_iflag |= IXON;
	if (dcb->Flags & F_INX)					tio.c_iflag |= IXOFF;
	if (dcb->XonChar)						tio.c_cc[VSTART] = dcb->XonChar;
	if (dcb->XoffChar)						tio.c_cc[VSTOP] = dcb->XoffChar;

	/* A pty (no modem lines) refuses with EINVAL a change of parity or data bits alone: no error
	   while it holds all the rest */
	if (tcsetattr(h - 1, TCSANOW, &tio))
	{
		int				error = errno, lines;
		struct termios	held;
		if (error != EINVAL || ioctl(h - 1, TIOCMGET, &lines) == 0 || tcgetattr(h - 1, &held)
			|| ((held.c_cflag ^ tio.c_cflag) & ~(CSIZE | PARENB | PARODD | CMSPAR)) || held.c_iflag != tio.c_iflag)
			return fail(error);
	}
	port->dcb = *dcb;
	set_line(h, &port->rts, TIOCM_RTS, (dcb->Flags & F_RTS_CONTROL) != 0);
	set_line(h, &port->dtr, TIOCM_DTR, (dcb->Flags & F_DTR_CONTROL) != 0);
	return succeed();
}

BOOL SetCommTimeouts(HANDLE h, COMMTIMEOUTS *timeouts)
{
	PORT *port = port_of(h);
	if (!port) return fail(EBADF);
	port->timeouts = *timeouts;
	return succeed();
}

/* No error flags are kept; the queue counts come from the driver */
BOOL ClearCommError(HANDLE h, DWORD *errors, COMSTAT *stat)
{
	int in_queue = 0, out_queue = 0;
	if (!port_of(h)) return fail(EBADF);
	if (errors) *errors = 0;
	if (stat)
	{
		ioctl(h - 1, FIONREAD, &in_queue);
		ioctl(h - 1, TIOCOUTQ, &out_queue);
		memset(stat, 0, sizeof *stat);
		stat->cbInQue = in_queue;
		stat->cbOutQue = out_queue;
	}
	return succeed();
}

/* PURGE_TXCLEAR 4 and PURGE_RXCLEAR 8 */
BOOL PurgeComm(HANDLE h, DWORD flags)
{
	if (!port_of(h)) return fail(EBADF);
	if ((flags & 4) && tcflush(h - 1, TCOFLUSH)) return fail(errno);
	if ((flags & 8) && tcflush(h - 1, TCIFLUSH)) return fail(errno);
	return succeed();
}

BOOL SetupComm(HANDLE h, DWORD in_queue, DWORD out_queue)
{
	return port_of(h) ? succeed() : fail(EBADF);
}

BOOL SetCommMask(HANDLE h, DWORD mask)
{
	return port_of(h) ? succeed() : fail(EBADF);
}

/* SETDTR 5 and CLRDTR 6 */
BOOL EscapeCommFunction(HANDLE h, DWORD function)
{
	PORT *port = port_of(h);
	if (!port) return fail(EBADF);
	if (function != 5 && function != 6) return fail(EINVAL);
	set_line(h, &port->dtr, TIOCM_DTR, function == 5);
	return succeed();
}

/* MS_CTS_ON 0x10, MS_DSR_ON 0x20, MS_RING_ON 0x40, MS_RLSD_ON 0x80. A port without modem lines
   (a pty) answers as a loopback plug would: DSR follows its own DTR, CTS its own RTS */
BOOL GetCommModemStatus(HANDLE h, DWORD *status)
{
	PORT	*port = port_of(h);
	int		lines;
	if (!port) return fail(EBADF);
	if (ioctl(h - 1, TIOCMGET, &lines) == 0)
		*status = ((lines & TIOCM_CTS) ? 0x10 : 0) | ((lines & TIOCM_DSR) ? 0x20 : 0)
				| ((lines & TIOCM_RNG) ? 0x40 : 0) | ((lines & TIOCM_CAR) ? 0x80 : 0);
	else
		*status = (port->rts ? 0x10 : 0) | (port->dtr ? 0x20 : 0);
	return succeed();
}
