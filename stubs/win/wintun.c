/*
 * STAND-IN (not part of the product): the few functions of wintun.dll that WireGuardTunnel
 * calls, and kernel32.dll's WaitForSingleObject, over Linux /dev/net/tun, so that the tunnel
 * runs on Linux. Built twice with gcc, as wintun.dll and as kernel32.dll (see README).
 * An adapter is a persistent TUN interface that lives until WintunCloseAdapter, as a Wintun
 * adapter does; a session brings the link up; the read-wait event is the TUN file descriptor.
 * Failures set errno, which .NET reads as the last error, to the Windows error codes Wintun uses.
 */
#include <errno.h>
#include <fcntl.h>
#include <net/if.h>
#include <linux/if_tun.h>
#include <poll.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/socket.h>
#include <unistd.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_HANDLE_EOF 38
#define ERROR_NO_MORE_ITEMS 259
#define WAIT_TIMEOUT 258
#define WAIT_FAILED 0xFFFFFFFFu

typedef struct { int fd; char name[IFNAMSIZ]; } adapter_t;

static void narrow(const uint16_t *wide, char *out)
{
    int i = 0;
    for (; wide[i] && i < IFNAMSIZ - 1; i++) out[i] = (char)wide[i];
    out[i] = 0;
}

static adapter_t *attach(const uint16_t *name, int persist)
{
    adapter_t *a = calloc(1, sizeof *a);
    struct ifreq ifr = {0};
    narrow(name, a->name);
    a->fd = open("/dev/net/tun", O_RDWR | O_CLOEXEC);
    ifr.ifr_flags = IFF_TUN | IFF_NO_PI;
    strncpy(ifr.ifr_name, a->name, IFNAMSIZ - 1);
    if (a->fd < 0 || ioctl(a->fd, TUNSETIFF, &ifr) < 0 || (persist && ioctl(a->fd, TUNSETPERSIST, 1) < 0)) {
        int e = errno;
        if (a->fd >= 0) close(a->fd);
        free(a);
        errno = e;
        return NULL;
    }
    return a;
}

static int set_up(const char *name, int up)
{
    struct ifreq ifr = {0};
    int s = socket(AF_INET, SOCK_DGRAM | SOCK_CLOEXEC, 0), r;
    strncpy(ifr.ifr_name, name, IFNAMSIZ - 1);
    r = ioctl(s, SIOCGIFFLAGS, &ifr);
    if (r == 0) {
        ifr.ifr_flags = up ? (ifr.ifr_flags | IFF_UP) : (ifr.ifr_flags & ~IFF_UP);
        r = ioctl(s, SIOCSIFFLAGS, &ifr);
    }
    close(s);
    return r;
}

void *WintunCreateAdapter(const uint16_t *name, const uint16_t *tunnelType, const void *guid)
{
    (void)tunnelType; (void)guid;
    return attach(name, 1);
}

void *WintunOpenAdapter(const uint16_t *name)
{
    char n[IFNAMSIZ];
    narrow(name, n);
    if (if_nametoindex(n) == 0) { errno = ERROR_FILE_NOT_FOUND; return NULL; }
    return attach(name, 0);
}

void WintunCloseAdapter(adapter_t *a)
{
    if (!a) return;
    ioctl(a->fd, TUNSETPERSIST, 0);
    close(a->fd);
    free(a);
}

void *WintunStartSession(adapter_t *a, uint32_t capacity)
{
    (void)capacity;
    if (fcntl(a->fd, F_SETFL, fcntl(a->fd, F_GETFL) | O_NONBLOCK) < 0 || set_up(a->name, 1) < 0) return NULL;
    return a;
}

void WintunEndSession(adapter_t *a) { if (a) set_up(a->name, 0); }

intptr_t WintunGetReadWaitEvent(adapter_t *a) { return a->fd; }

uint8_t *WintunReceivePacket(adapter_t *a, uint32_t *size)
{
    uint8_t *p = malloc(65536);
    ssize_t n = read(a->fd, p, 65536);
    if (n <= 0) {
        free(p);
        errno = (n < 0 && errno == EAGAIN) ? ERROR_NO_MORE_ITEMS : ERROR_HANDLE_EOF;
        return NULL;
    }
    *size = (uint32_t)n;
    return p;
}

void WintunReleaseReceivePacket(adapter_t *a, uint8_t *p) { (void)a; free(p); }

uint8_t *WintunAllocateSendPacket(adapter_t *a, uint32_t size)
{
    (void)a;
    uint32_t *p = malloc(size + 8);
    p[0] = size;
    return (uint8_t *)(p + 2);
}

void WintunSendPacket(adapter_t *a, uint8_t *packet)
{
    uint32_t *p = (uint32_t *)packet - 2;
    if (write(a->fd, packet, p[0]) < 0) { /* a full queue drops the packet, as a full ring does */ }
    free(p);
}

uint32_t WaitForSingleObject(intptr_t handle, uint32_t ms)
{
    struct pollfd pfd = { (int)handle, POLLIN, 0 };
    int r = poll(&pfd, 1, ms == 0xFFFFFFFFu ? -1 : (int)ms);
    return r > 0 ? 0 : r == 0 ? WAIT_TIMEOUT : WAIT_FAILED;
}
