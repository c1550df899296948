/* Stand-in for Windows' iphlpapi.dll on Linux: the functions AllBypass.Core's IpHelper and UdpTable
 * import, on the Windows x64 struct layouts. IPv4 only: routes from /proc/net/route, changed with
 * ioctl(SIOCADDRT/SIOCDELRT); UDP owners from /proc/net/udp and /proc/<pid>/fd.
 * Built by AllBypass.Core.csproj into libiphlpapi.dll.so, which .NET loads for "iphlpapi.dll". */
#include <dirent.h>
#include <errno.h>
#include <net/if.h>
#include <net/route.h>
#include <netinet/in.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <unistd.h>

typedef struct { uint16_t family, port; uint32_t addr; uint8_t rest[20]; } SOCKADDR_INET; /* 28 */
typedef struct { SOCKADDR_INET Prefix; uint8_t PrefixLength; } IP_ADDRESS_PREFIX;         /* 32 */
typedef struct {
    uint64_t InterfaceLuid; uint32_t InterfaceIndex; IP_ADDRESS_PREFIX DestinationPrefix; SOCKADDR_INET NextHop;
    uint8_t SitePrefixLength; uint32_t ValidLifetime, PreferredLifetime, Metric; int32_t Protocol;
    uint8_t Loopback, AutoconfigureAddress, Publish, Immortal; uint32_t Age; int32_t Origin;
} MIB_IPFORWARD_ROW2;
typedef struct { uint32_t NumEntries; MIB_IPFORWARD_ROW2 Table[]; } MIB_IPFORWARD_TABLE2;
typedef struct {
    uint16_t Family; uint64_t InterfaceLuid; uint32_t InterfaceIndex; uint8_t unused1[128];
    uint32_t Metric; uint8_t unused2[16];
} MIB_IPINTERFACE_ROW;
typedef struct { uint32_t LocalAddr, LocalPort, OwningPid; } MIB_UDPROW_OWNER_PID;
_Static_assert(sizeof(MIB_IPFORWARD_ROW2) == 104, "MIB_IPFORWARD_ROW2");
_Static_assert(__builtin_offsetof(MIB_IPFORWARD_TABLE2, Table) == 8, "MIB_IPFORWARD_TABLE2");
_Static_assert(__builtin_offsetof(MIB_IPINTERFACE_ROW, Metric) == 148 && sizeof(MIB_IPINTERFACE_ROW) == 168, "ROW");

enum { ERROR_ACCESS_DENIED = 5, ERROR_INVALID_PARAMETER = 87, ERROR_INSUFFICIENT_BUFFER = 122,
       ERROR_NOT_FOUND = 1168, ERROR_OBJECT_ALREADY_EXISTS = 5010 };

/* NET_LUID: IfType (24 loopback, 6 Ethernet) in bits 48-63, NetLuidIndex in bits 24-47. */
static uint64_t luid(uint32_t index)
{
    char name[IF_NAMESIZE] = "";
    if_indextoname(index, name);
    return (uint64_t)(strcmp(name, "lo") ? 6 : 24) << 48 | (uint64_t)index << 24;
}

typedef struct { uint32_t index, dst, gw, flags, metric, mask; } ROUTE;

/* The IPv4 routes of /proc/net/route; the caller frees *routes. */
static uint32_t read_routes(ROUTE **routes)
{
    FILE *f = fopen("/proc/net/route", "r");
    char line[256], dev[IF_NAMESIZE + 1];
    uint32_t n = 0;
    ROUTE r;
    *routes = NULL;
    if (!f) return 0;
    fgets(line, sizeof line, f);
    while (fgets(line, sizeof line, f))
        if (sscanf(line, "%16s %x %x %x %*d %*d %u %x", dev, &r.dst, &r.gw, &r.flags, &r.metric, &r.mask) == 6) {
            r.index = if_nametoindex(dev);
            *routes = realloc(*routes, (n + 1) * sizeof r);
            (*routes)[n++] = r;
        }
    fclose(f);
    return n;
}

uint32_t GetIpForwardTable2(uint16_t family, MIB_IPFORWARD_TABLE2 **table)
{
    ROUTE *routes;
    uint32_t n = read_routes(&routes);
    *table = calloc(1, sizeof **table + n * sizeof(MIB_IPFORWARD_ROW2));
    (*table)->NumEntries = n;
    for (uint32_t i = 0; i < n; i++) {
        MIB_IPFORWARD_ROW2 *row = &(*table)->Table[i];
        row->InterfaceLuid = luid(routes[i].index);
        row->InterfaceIndex = routes[i].index;
        row->DestinationPrefix.Prefix.family = row->NextHop.family = 2; /* AF_INET */
        row->DestinationPrefix.Prefix.addr = routes[i].dst;
        row->DestinationPrefix.PrefixLength = __builtin_popcount(routes[i].mask);
        row->NextHop.addr = routes[i].gw;
        row->Metric = routes[i].metric;
        row->Protocol = routes[i].flags & RTF_GATEWAY ? 3 : 2; /* MIB_IPPROTO_NETMGMT : MIB_IPPROTO_LOCAL */
        row->ValidLifetime = row->PreferredLifetime = 0xffffffff;
    }
    free(routes);
    return 0;
}

void FreeMibTable(void *memory) { free(memory); }

void InitializeIpForwardEntry(MIB_IPFORWARD_ROW2 *row)
{
    memset(row, 0, sizeof *row);
    row->ValidLifetime = row->PreferredLifetime = 0xffffffff;
    row->Loopback = row->AutoconfigureAddress = row->Publish = row->Immortal = 1;
    row->SitePrefixLength = 0xff;
    row->Metric = 0xffffffff;
    row->Protocol = -1;
}

static uint32_t route_ioctl(const MIB_IPFORWARD_ROW2 *row, unsigned long request)
{
    struct rtentry rt = { 0 };
    char dev[IF_NAMESIZE];
    uint8_t len = row->DestinationPrefix.PrefixLength;
    uint32_t index = row->InterfaceIndex ? row->InterfaceIndex : (uint32_t)(row->InterfaceLuid >> 24) & 0xffffff;
    if (row->DestinationPrefix.Prefix.family != 2 || len > 32 || !if_indextoname(index, dev))
        return ERROR_INVALID_PARAMETER;
    struct sockaddr_in *dst = (void *)&rt.rt_dst, *gw = (void *)&rt.rt_gateway, *mask = (void *)&rt.rt_genmask;
    dst->sin_family = gw->sin_family = mask->sin_family = AF_INET;
    dst->sin_addr.s_addr = row->DestinationPrefix.Prefix.addr;
    gw->sin_addr.s_addr = row->NextHop.addr;
    mask->sin_addr.s_addr = len ? htonl(0xffffffffu << (32 - len)) : 0;
    rt.rt_flags = RTF_UP | (gw->sin_addr.s_addr ? RTF_GATEWAY : 0) | (len == 32 ? RTF_HOST : 0);
    rt.rt_metric = request == SIOCADDRT ? row->Metric + 1 : 0; /* the kernel stores rt_metric - 1 */
    rt.rt_dev = dev;
    int s = socket(AF_INET, SOCK_DGRAM, 0), result = ioctl(s, request, &rt), error = errno;
    close(s);
    return result == 0 ? 0 : error == EEXIST ? ERROR_OBJECT_ALREADY_EXISTS : error == ESRCH ? ERROR_NOT_FOUND
         : error == EPERM ? ERROR_ACCESS_DENIED : ERROR_INVALID_PARAMETER;
}

uint32_t CreateIpForwardEntry2(const MIB_IPFORWARD_ROW2 *row) { return route_ioctl(row, SIOCADDRT); }

uint32_t DeleteIpForwardEntry2(const MIB_IPFORWARD_ROW2 *row) { return route_ioctl(row, SIOCDELRT); }

uint32_t GetIpInterfaceEntry(MIB_IPINTERFACE_ROW *row)
{
    char name[IF_NAMESIZE];
    if (!row->InterfaceIndex) row->InterfaceIndex = (uint32_t)(row->InterfaceLuid >> 24) & 0xffffff;
    if (row->Family != 2 || !if_indextoname(row->InterfaceIndex, name)) return ERROR_NOT_FOUND;
    row->InterfaceLuid = luid(row->InterfaceIndex);
    ROUTE *routes;
    uint32_t n = read_routes(&routes), metric = 0xffffffff;
    for (uint32_t i = 0; i < n; i++)
        if (routes[i].index == row->InterfaceIndex && routes[i].metric < metric) metric = routes[i].metric;
    row->Metric = metric == 0xffffffff ? 0 : metric;
    free(routes);
    return 0;
}

/* The process holding a socket inode, from the /proc/<pid>/fd links; 0 when none is found. */
static uint32_t socket_owner(uint32_t inode)
{
    char want[48], path[300], link[48];
    uint32_t owner = 0;
    DIR *procs = opendir("/proc");
    struct dirent *p, *fd;
    snprintf(want, sizeof want, "socket:[%u]", inode);
    while (procs && !owner && (p = readdir(procs))) {
        uint32_t pid = strtoul(p->d_name, NULL, 10);
        snprintf(path, sizeof path, "/proc/%s/fd", p->d_name);
        DIR *fds = pid ? opendir(path) : NULL;
        while (fds && !owner && (fd = readdir(fds))) {
            snprintf(path, sizeof path, "/proc/%u/fd/%s", pid, fd->d_name);
            ssize_t n = readlink(path, link, sizeof link - 1);
            if (n > 0 && (link[n] = 0, strcmp(link, want) == 0)) owner = pid;
        }
        if (fds) closedir(fds);
    }
    if (procs) closedir(procs);
    return owner;
}

/* UDP_TABLE_OWNER_PID (TableClass 1) for AF_INET: MIB_UDPTABLE_OWNER_PID. */
uint32_t GetExtendedUdpTable(void *table, uint32_t *size, int order, uint32_t af, int tableClass, uint32_t reserved)
{
    FILE *f = af == 2 && tableClass == 1 ? fopen("/proc/net/udp", "r") : NULL;
    char line[512];
    uint32_t n = 0, addr, port, inode;
    MIB_UDPROW_OWNER_PID *rows = NULL;
    if (!f) return ERROR_INVALID_PARAMETER;
    fgets(line, sizeof line, f);
    while (fgets(line, sizeof line, f))
        if (sscanf(line, "%*d: %x:%x %*x:%*x %*x %*x:%*x %*x:%*x %*x %*u %*u %u", &addr, &port, &inode) == 3) {
            rows = realloc(rows, (n + 1) * sizeof *rows);
            rows[n++] = (MIB_UDPROW_OWNER_PID){ addr, htons(port), inode }; /* the owner is looked up below */
        }
    fclose(f);
    uint32_t needed = 4 + n * sizeof *rows, status = ERROR_INSUFFICIENT_BUFFER;
    if (table && *size >= needed) {
        for (uint32_t i = 0; i < n; i++) rows[i].OwningPid = socket_owner(rows[i].OwningPid);
        memcpy(table, &n, 4);
        memcpy((char *)table + 4, rows, n * sizeof *rows);
        status = 0;
    }
    *size = needed;
    free(rows);
    return status;
}
