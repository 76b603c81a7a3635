/* Stand-in for DakMDP.dll, the sign maker's native driver library, which can't be had here.
 * It exports the dakmdp* functions that DakMdp (src/MDPFieldTester) declares, checks their
 * arguments as the wrapper's return codes describe, and sends one text line for each call that
 * passes: its name without "dakmdp", then its arguments after the port, e.g.
 * "SetDigitString 1 1 142". Serial port n appends to the file COM<n> in the working folder; TCP
 * and UDP port n send to every destination recorded for n, at port n. No real sign protocol.
 * The build compiles it into libDakMDP.dll.so, the name .NET probes for "DakMDP.dll". */
#define _GNU_SOURCE
#include <arpa/inet.h>
#include <fcntl.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

enum { CLOSED, SERIAL, TCP, UDP };
#define MAXDEST 8
#define MAXDRIVER 256

struct port {
	int number, kind, ndest, nfd, fd[MAXDEST];
	struct in_addr dest[MAXDEST];
	int columns[MAXDRIVER], boundary[MAXDRIVER]; /* columns 0: driver not listed */
	char *last;
};

static struct port *ports[65536];
static FILE *logfile;

static struct port *slot(int n, int create)
{
	if (n < 0 || n > 65535)
		return NULL;
	if (!ports[n] && create) {
		ports[n] = calloc(1, sizeof(struct port));
		ports[n]->number = n;
	}
	return ports[n];
}

static struct port *open_port(int n)
{
	struct port *p = slot(n, 0);
	return p && p->kind != CLOSED ? p : NULL;
}

static void forget(int n)
{
	while (ports[n]->nfd)
		close(ports[n]->fd[--ports[n]->nfd]);
	free(ports[n]->last);
	free(ports[n]);
	ports[n] = NULL;
}

static int close_port(int n, int kind)
{
	struct port *p = open_port(n);
	if (!p || p->kind != kind)
		return 20;
	forget(n);
	return 0;
}

static void log_line(int n, const char *line)
{
	if (logfile && line) {
		fprintf(logfile, "%d %s", n, line);
		fflush(logfile);
	}
}

static int send_line(struct port *p, const char *format, ...)
{
	va_list args;
	char *line;
	va_start(args, format);
	int length = vasprintf(&line, format, args);
	va_end(args);
	free(p->last);
	p->last = line;
	log_line(p->number, line);
	for (int i = 0; i < p->nfd; i++)
		if ((p->kind == SERIAL ? write(p->fd[i], line, length)
				: send(p->fd[i], line, length, MSG_NOSIGNAL)) != length)
			return 23;
	return 0;
}

/* 0 when drivers first..first+count-1 are all listed on the open port p */
static int drivers(struct port *p, int first, int count)
{
	if (!p)
		return 20;
	if (count < 1)
		return 10;
	for (int d = first; d - first < count; d++)
		if (d < 0 || d >= MAXDRIVER || !p->columns[d])
			return 30;
	return 0;
}

/* 0 when the driver is listed and columns first..last lie within its columns */
static int columns(struct port *p, int driver, int first, int last)
{
	int r = drivers(p, driver, 1);
	return r ? r : first < 1 || first > p->columns[driver] || last > p->columns[driver] ? 32 : 0;
}

static int font(int r, int nFont)
{
	return r ? r : nFont < 0 || nFont > 3 ? 11 : 0;
}

#define OPEN (p ? 0 : 20)
#define SEND(check, ...) \
	struct port *p = open_port(nPort); \
	int r = (check); \
	return r ? r : send_line(p, __VA_ARGS__)

int dakmdpAddDrivers(int nPort, int nStartDriver, int nCount, int nColumns, int nFixBoundary)
{
	struct port *p = open_port(nPort);
	if (!p)
		return 20;
	if (nCount < 1 || nColumns < 1 || (nFixBoundary != 0 && nFixBoundary != 1)
			|| nStartDriver < 0 || nCount > MAXDRIVER - nStartDriver)
		return 10;
	for (int d = nStartDriver; d < nStartDriver + nCount; d++)
		if (p->columns[d])
			return 31;
	for (int d = nStartDriver; d < nStartDriver + nCount; d++) {
		p->columns[d] = nColumns;
		p->boundary[d] = nFixBoundary;
	}
	return 0;
}

int dakmdpOpenComm(int nPort)
{
	struct port *p = slot(nPort, 1);
	char name[16];
	if (!p || p->kind != CLOSED)
		return 21;
	snprintf(name, sizeof name, "COM%d", nPort);
	if ((p->fd[0] = open(name, O_WRONLY | O_CREAT | O_APPEND, 0644)) < 0)
		return 21;
	p->nfd = 1;
	p->kind = SERIAL;
	return 0;
}

int dakmdpCloseComm(int nPort)
{
	return close_port(nPort, SERIAL);
}

int dakmdpCloseAllComm(void)
{
	for (int n = 0; n < 65536; n++)
		if (ports[n] && ports[n]->kind == SERIAL)
			forget(n);
	return 0;
}

int dakmdpAddTCPDestination(int nPort, const char *szDestination)
{
	struct port *p = slot(nPort, 1);
	if (!p || p->ndest == MAXDEST || inet_pton(AF_INET, szDestination, &p->dest[p->ndest]) != 1)
		return 10;
	p->ndest++;
	return 0;
}

/* Connects a socket of the given type to every destination of port n, at port n. */
static int open_net(int n, int kind, int type)
{
	struct port *p = slot(n, 1);
	if (!p || p->kind != CLOSED || p->ndest == 0)
		return 21;
	for (int i = 0; i < p->ndest; i++) {
		struct sockaddr_in address = { .sin_family = AF_INET, .sin_port = htons(n), .sin_addr = p->dest[i] };
		int fd = socket(AF_INET, type, 0);
		if (fd < 0 || connect(fd, (struct sockaddr *)&address, sizeof address) < 0) {
			close(fd);
			while (p->nfd)
				close(p->fd[--p->nfd]);
			return 21;
		}
		p->fd[p->nfd++] = fd;
	}
	p->kind = kind;
	return 0;
}

int dakmdpOpenTCPPort(int nPort)
{
	return open_net(nPort, TCP, SOCK_STREAM);
}

int dakmdpOpenUDPPort(int nPort)
{
	return open_net(nPort, UDP, SOCK_DGRAM);
}

int dakmdpCloseTCPPort(int nPort)
{
	return close_port(nPort, TCP);
}

int dakmdpCloseUDPPort(int nPort)
{
	return close_port(nPort, UDP);
}

int dakmdpSetAllDriversOff(int nPort)
{
	SEND(OPEN, "SetAllDriversOff\n");
}

int dakmdpSetDriverOff(int nPort, int nStartDriver, int nCount)
{
	SEND(drivers(p, nStartDriver, nCount), "SetDriverOff %d %d\n", nStartDriver, nCount);
}

int dakmdpSetSegment(int nPort, int nDriver, int nColumn, int nSegment, int nOn)
{
	SEND(columns(p, nDriver, nColumn, nColumn), "SetSegment %d %d %d %d\n", nDriver, nColumn, nSegment, nOn);
}

int dakmdpSetColumn(int nPort, int nDriver, int nColumn, int nCount, int nOn)
{
	SEND(columns(p, nDriver, nColumn, nColumn + nCount - 1), "SetColumn %d %d %d %d\n", nDriver, nColumn, nCount, nOn);
}

int dakmdpRunTestPattern(int nPort, int nTestType)
{
	SEND(p ? nTestType < 0 || nTestType > 5 ? 12 : 0 : 20, "RunTestPattern %d\n", nTestType);
}

int dakmdpSetHorn(int nPort, int nOn, int nDuration)
{
	SEND(OPEN, "SetHorn %d %d\n", nOn, nDuration);
}

int dakmdpSetHold(int nPort, int nStartDriver, int nCount, int nHold)
{
	SEND(drivers(p, nStartDriver, nCount), "SetHold %d %d %d\n", nStartDriver, nCount, nHold);
}

int dakmdpSetColumnSegments(int nPort, int nDriver, int nColumn, unsigned char cSegments)
{
	SEND(columns(p, nDriver, nColumn, nColumn), "SetColumnSegments %d %d %d\n", nDriver, nColumn, cSegments);
}

int dakmdpSetDimming(int nPort, int nStartDriver, int nCount, int nBright)
{
	SEND(drivers(p, nStartDriver, nCount), "SetDimming %d %d %d\n", nStartDriver, nCount, nBright);
}

int dakmdpSetDimScale(int nPort, int nScale)
{
	SEND(OPEN, "SetDimScale %d\n", nScale);
}

int dakmdpSetDimLimit(int nPort, int nStartDriver, int nCount, int nLimit)
{
	SEND(drivers(p, nStartDriver, nCount), "SetDimLimit %d %d %d\n", nStartDriver, nCount, nLimit);
}

int dakmdpSetAutodim(int nPort, int nDim)
{
	SEND(OPEN, "SetAutodim %d\n", nDim);
}

int dakmdpSetBreakOptions(int nPort, int nBlank)
{
	SEND(OPEN, "SetBreakOptions %d\n", nBlank);
}

int dakmdpSetColor(int nPort, int nStartDriver, int nCount, unsigned char byColor)
{
	SEND(drivers(p, nStartDriver, nCount), "SetColor %d %d %d\n", nStartDriver, nCount, byColor);
}

int dakmdpSetDigit(int nPort, int nDriver, int nColumn, char cDigit)
{
	SEND(columns(p, nDriver, nColumn, nColumn), "SetDigit %d %d %c\n", nDriver, nColumn, cDigit);
}

int dakmdpSetDigitString(int nPort, int nDriver, int nColumn, const char *szDigit)
{
	SEND(columns(p, nDriver, nColumn, nColumn + (int)strlen(szDigit) - 1), "SetDigitString %d %d %s\n", nDriver, nColumn, szDigit);
}

int dakmdpSetAlpha(int nPort, int nDriver, int nColumn, char cAlpha)
{
	SEND(columns(p, nDriver, nColumn, nColumn), "SetAlpha %d %d %c\n", nDriver, nColumn, cAlpha);
}

int dakmdpSetAlphaString(int nPort, int nDriver, int nColumn, const char *szAlpha)
{
	SEND(columns(p, nDriver, nColumn, nColumn + (int)strlen(szAlpha) - 1), "SetAlphaString %d %d %s\n", nDriver, nColumn, szAlpha);
}

int dakmdpSetMatrix(int nPort, int nDriver, int nColumn, int nFont, char cData)
{
	SEND(font(columns(p, nDriver, nColumn, nColumn), nFont), "SetMatrix %d %d %d %c\n", nDriver, nColumn, nFont, cData);
}

int dakmdpSetMatrixString(int nPort, int nDriver, int nColumn, int nFont, const char *szData, char cJustification)
{
	SEND(font(columns(p, nDriver, nColumn, nColumn + (int)strlen(szData) - 1), nFont),
		"SetMatrixString %d %d %d %s %c\n", nDriver, nColumn, nFont, szData, cJustification);
}

int dakmdpV15SendRTD(int nPort, int nDriver, const char *szData)
{
	SEND(drivers(p, nDriver, 1), "V15SendRTD %d %s\n", nDriver, szData);
}

/* Hands back, in a zeroed buffer of nRtdBuffSize bytes allocated with malloc, 0x02, the
 * NUL-terminated MDP bytes and 0x03: this stand-in's own framing, not the maker's format. */
int dakmdpConvertMdpToRtdTennis(const char *szMdpBuffer, unsigned char **szRtdBuffer, int nRtdBuffSize)
{
	int length = (int)strlen(szMdpBuffer);
	*szRtdBuffer = NULL;
	if (nRtdBuffSize < length + 2)
		return 10;
	*szRtdBuffer = calloc(nRtdBuffSize, 1);
	(*szRtdBuffer)[0] = 0x02;
	memcpy(*szRtdBuffer + 1, szMdpBuffer, length);
	(*szRtdBuffer)[length + 1] = 0x03;
	return 0;
}

int dakmdpCreateLog(int nDoLogging)
{
	if (!nDoLogging) {
		if (logfile)
			fclose(logfile);
		logfile = NULL;
	} else if (!logfile && !(logfile = fopen("DakMDP.log", "a")))
		return 40;
	return 0;
}

int dakmdpDumpBuffer(int nPort)
{
	struct port *p = open_port(nPort);
	if (!p)
		return 20;
	if (!logfile)
		return 40;
	log_line(nPort, p->last);
	return 0;
}
