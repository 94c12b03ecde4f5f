/* Stand-in for SendARP of Windows' iphlpapi.dll, so that LanviLia's WinArpProbe runs unchanged
 * under Mono on Linux: built as libiphlpapi.so beside LanviLia.exe, where Mono finds it for
 * DllImport("iphlpapi.dll"). It provokes neighbour resolution with an empty UDP datagram to the
 * target, sent from the source address, and reads the kernel's table (/proc/net/arp) for a
 * complete entry, waiting up to about a second. Addresses arrive in network byte order as they
 * lie in memory; the return codes are Windows' own. */
#include <arpa/inet.h>
#include <net/if_arp.h>
#include <netinet/in.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

#define NO_ERROR 0
#define ERROR_BAD_NET_NAME 67
#define ERROR_INVALID_PARAMETER 87
#define ERROR_BUFFER_OVERFLOW 111
#define ERROR_NOT_FOUND 1168

/* 1 when the table holds a complete entry for dest; its hardware address goes to mac. */
static int lookup(uint32_t dest, unsigned char mac[6])
{
    char line[256], ip[64];
    unsigned flags, m[6];
    struct in_addr a;
    int found = 0;
    FILE *f = fopen("/proc/net/arp", "r");
    if (!f) return 0;
    /* The first line is the column header. */
    if (!fgets(line, sizeof line, f)) line[0] = 0;
    while (!found && fgets(line, sizeof line, f))
    {
        if (sscanf(line, "%63s %*s %x %x:%x:%x:%x:%x:%x", ip, &flags,
                   &m[0], &m[1], &m[2], &m[3], &m[4], &m[5]) == 8
            && inet_aton(ip, &a) && a.s_addr == dest && (flags & ATF_COM))
        {
            for (int i = 0; i < 6; i++) mac[i] = (unsigned char)m[i];
            found = 1;
        }
    }
    fclose(f);
    return found;
}

int SendARP(uint32_t dest, uint32_t src, void *mac, uint32_t *len)
{
    if (!mac || !len || dest == 0 || dest == INADDR_BROADCAST) return ERROR_INVALID_PARAMETER;
    if (*len < 6) return ERROR_BUFFER_OVERFLOW;
    int s = socket(AF_INET, SOCK_DGRAM, 0);
    if (s < 0) return ERROR_NOT_FOUND;
    struct sockaddr_in from = { .sin_family = AF_INET, .sin_addr.s_addr = src };
    struct sockaddr_in to = { .sin_family = AF_INET, .sin_port = htons(9), .sin_addr.s_addr = dest };
    /* A source that is not one of this computer's addresses cannot be bound. */
    if (bind(s, (struct sockaddr *)&from, sizeof from) < 0)
    {
        close(s);
        return ERROR_NOT_FOUND;
    }
    /* Sending is what makes the kernel ask; the discard port keeps the datagram harmless. */
    sendto(s, "", 0, 0, (struct sockaddr *)&to, sizeof to);
    close(s);
    struct timespec pause = { 0, 20 * 1000 * 1000 };
    for (int i = 0; i < 50; i++)
    {
        if (lookup(dest, mac))
        {
            *len = 6;
            return NO_ERROR;
        }
        nanosleep(&pause, NULL);
    }
    return ERROR_BAD_NET_NAME;
}
