/* Stand-in for InternetGetConnectedState of Windows' wininet.dll, which Linux lacks.
 * Mono loads it as libwininet.so for DllImport("wininet.dll").
 * Connected when an interface other than loopback is up and running. */
#include <ifaddrs.h>
#include <net/if.h>
#include <stddef.h>

#define INTERNET_CONNECTION_LAN 0x02
#define INTERNET_CONNECTION_OFFLINE 0x20

int InternetGetConnectedState(int *flags, int reserved)
{
    struct ifaddrs *list, *ifa;
    int connected = 0;

    if (getifaddrs(&list) == 0) {
        for (ifa = list; ifa != NULL; ifa = ifa->ifa_next)
            if ((ifa->ifa_flags & (IFF_UP | IFF_RUNNING)) == (IFF_UP | IFF_RUNNING) && !(ifa->ifa_flags & IFF_LOOPBACK))
                connected = 1;
        freeifaddrs(list);
    }
    *flags = connected ? INTERNET_CONNECTION_LAN : INTERNET_CONNECTION_OFFLINE;
    return connected;
}
