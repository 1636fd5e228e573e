/* Stand-in for the Windows library wsock32.dll (loaded by Mono as libwsock32.so): WSAStartup
 * has nothing to set up on this system and answers 0 with the version asked for. */
#include <string.h>

int WSAStartup(short wersja, void *dane)
{
    if (dane) { memset(dane, 0, 2 * sizeof(short)); memcpy(dane, &wersja, sizeof wersja); }
    return 0;
}
