/*
 * Stand-in for the printer vendor's Windows library libposcmbth.dll (edition W's Posnet calls
 * it through DllImport; Mono loads this file as libposcmbth.so from the program's folder).
 * It does what the library does for those calls: device and request handles, building the
 * POSNET frames with their CRC, sending them over TCP (IP + port) or a serial device
 * (COMSETTINGS "COM<n>,...": the file COM<n> in the working folder, or a device path after
 * "COM"), reading the reply,
 * the request status (device errors as 0x00430000 + code), response values and error texts.
 * Strings arrive from Mono as UTF-8; the wire is code page 1250.
 */
#include <arpa/inet.h>
#include <errno.h>
#include <fcntl.h>
#include <iconv.h>
#include <netdb.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <termios.h>
#include <unistd.h>

#define MAKS 256
#define STATUS_PENDING 0x00010004u
#define STATUS_BLAD_KOMUNIKACJI 0x00010005u
#define STATUS_ZLY_UCHWYT 0x00010001u
#define BLAD_URZADZENIA 0x00430000u

typedef struct { int uzywany; char ip[64], port[16], com[128]; int fd; } urzadzenie;
typedef struct { int uzywany; uint32_t urz; char ramka[8192]; int dlg; uint32_t status; char odp[8192]; int odpdlg; } zlecenie;

static urzadzenie urzadzenia[MAKS];
static zlecenie zlecenia[MAKS];

static int konwertuj(const char *z, const char *na, const char *we, size_t dl, char *wy, size_t wymax)
{
    iconv_t c = iconv_open(na, z);
    char *pw = (char *)we, *pwy = wy;
    size_t lw = dl, lwy = wymax - 1;
    if (c == (iconv_t)-1) return -1;
    while (lw > 0 && iconv(c, &pw, &lw, &pwy, &lwy) == (size_t)-1)
    {
        if (errno != EILSEQ || lwy == 0) break;
        *pwy++ = '?'; lwy--; pw++; lw--;            /* znak spoza strony kodowej */
    }
    iconv_close(c);
    *pwy = 0;
    return (int)(pwy - wy);
}

static unsigned crc16(const unsigned char *d, int n)
{
    unsigned crc = 0;
    for (int i = 0; i < n; i++)
    {
        crc ^= (unsigned)d[i] << 8;
        for (int j = 0; j < 8; j++) crc = (crc & 0x8000) ? ((crc << 1) ^ 0x1021) & 0xFFFF : (crc << 1) & 0xFFFF;
    }
    return crc;
}

static uint32_t nowy(int czy_urz)
{
    for (uint32_t i = 1; i < MAKS; i++)
    {
        if (czy_urz && !urzadzenia[i].uzywany) { memset(&urzadzenia[i], 0, sizeof(urzadzenie)); urzadzenia[i].uzywany = 1; urzadzenia[i].fd = -1; return i; }
        if (!czy_urz && !zlecenia[i].uzywany) { memset(&zlecenia[i], 0, sizeof(zlecenie)); zlecenia[i].uzywany = 1; return i; }
    }
    return 0;
}

uint32_t POS_CreateDeviceHandle(uint32_t typ) { (void)typ; return nowy(1); }

uint32_t POS_SetDeviceParam(uint32_t h, uint32_t kod, const char *wartosc)
{
    if (h >= MAKS || !urzadzenia[h].uzywany) return STATUS_ZLY_UCHWYT;
    if (kod == 0x00020005) snprintf(urzadzenia[h].ip, sizeof urzadzenia[h].ip, "%s", wartosc);
    if (kod == 0x00020006) snprintf(urzadzenia[h].port, sizeof urzadzenia[h].port, "%s", wartosc);
    if (kod == 0x00020001)
    {
        snprintf(urzadzenia[h].com, sizeof urzadzenia[h].com, "%s", wartosc);
        char *p = strchr(urzadzenia[h].com, ',');
        if (p) *p = 0;
    }
    return 0;
}

uint32_t POS_OpenDevice(uint32_t h)
{
    urzadzenie *u;
    if (h >= MAKS || !urzadzenia[h].uzywany) return 0;
    u = &urzadzenia[h];
    if (u->ip[0])
    {
        struct addrinfo wz = {0}, *a;
        wz.ai_family = AF_INET; wz.ai_socktype = SOCK_STREAM;
        if (getaddrinfo(u->ip, u->port[0] ? u->port : "6666", &wz, &a) != 0) return 0;
        u->fd = socket(AF_INET, SOCK_STREAM, 0);
        if (connect(u->fd, a->ai_addr, a->ai_addrlen) != 0) { close(u->fd); u->fd = -1; }
        freeaddrinfo(a);
    }
    else if (u->com[0])
    {
        struct termios t;
        /* "COM3" is the file COM3 in the working folder; "COM/dev/ttyUSB0" is a device path */
        u->fd = open(strncmp(u->com, "COM/", 4) == 0 ? u->com + 3 : u->com, O_RDWR | O_NOCTTY);
        if (u->fd >= 0 && tcgetattr(u->fd, &t) == 0) { cfmakeraw(&t); tcsetattr(u->fd, TCSANOW, &t); }
    }
    return u->fd >= 0 ? h : 0;
}

uint32_t POS_CloseDevice(uint32_t h)
{
    if (h >= MAKS || !urzadzenia[h].uzywany) return STATUS_ZLY_UCHWYT;
    if (urzadzenia[h].fd >= 0) close(urzadzenia[h].fd);
    urzadzenia[h].fd = -1;
    return 0;
}

uint32_t POS_DestroyDeviceHandle(uint32_t h)
{
    if (h >= MAKS) return STATUS_ZLY_UCHWYT;
    if (urzadzenia[h].uzywany && urzadzenia[h].fd >= 0) close(urzadzenia[h].fd);
    urzadzenia[h].uzywany = 0;
    return 0;
}

uint32_t POS_CreateRequest(uint32_t urz, const char *polecenie)
{
    uint32_t h = nowy(0);
    if (!h) return 0;
    zlecenia[h].urz = urz;
    zlecenia[h].status = STATUS_PENDING;
    zlecenia[h].ramka[0] = 0x02;
    zlecenia[h].dlg = 1 + snprintf(zlecenia[h].ramka + 1, 200, "%s\t", polecenie);
    return h;
}

uint32_t POS_PushRequestParam(uint32_t h, const char *nazwa, const char *wartosc)
{
    zlecenie *z;
    if (h >= MAKS || !zlecenia[h].uzywany || !nazwa) return STATUS_ZLY_UCHWYT;
    if (!wartosc) wartosc = "";
    z = &zlecenia[h];
    z->dlg += snprintf(z->ramka + z->dlg, 3, "%s", nazwa);
    z->dlg += konwertuj("UTF-8", "CP1250", wartosc, strlen(wartosc), z->ramka + z->dlg, sizeof z->ramka - z->dlg - 8);
    z->ramka[z->dlg++] = '\t';
    return 0;
}

uint32_t POS_PostRequest(uint32_t h, unsigned char tryb)
{
    zlecenie *z;
    urzadzenie *u;
    char c;
    (void)tryb;
    if (h >= MAKS || !zlecenia[h].uzywany) return STATUS_ZLY_UCHWYT;
    z = &zlecenia[h];
    u = &urzadzenia[z->urz < MAKS ? z->urz : 0];
    z->dlg += sprintf(z->ramka + z->dlg, "#%04X\x03", crc16((unsigned char *)z->ramka + 1, z->dlg - 1));
    z->status = STATUS_BLAD_KOMUNIKACJI;
    z->odpdlg = 0;
    if (u->fd < 0 || write(u->fd, z->ramka, z->dlg) != z->dlg) return z->status;
    for (;;)
    {
        struct pollfd p = { u->fd, POLLIN, 0 };
        if (poll(&p, 1, 3000) <= 0 || read(u->fd, &c, 1) != 1) return z->status;
        if (c == 0x02) z->odpdlg = 0;
        if (z->odpdlg < (int)sizeof z->odp - 1) z->odp[z->odpdlg++] = c;
        if (c == 0x03) break;
    }
    z->odp[z->odpdlg] = 0;
    z->status = 0;
    for (char *p = z->odp; (p = strstr(p, "\t?")) != NULL; p++)
        z->status = BLAD_URZADZENIA + (uint32_t)atoi(p + 2);
    return 0;
}

uint32_t POS_WaitForRequestCompleted(uint32_t h, uint32_t czas)
{
    (void)czas;
    if (h >= MAKS || !zlecenia[h].uzywany) return STATUS_ZLY_UCHWYT;
    return zlecenia[h].status;
}

uint32_t POS_GetRequestStatus(uint32_t h)
{
    if (h >= MAKS || !zlecenia[h].uzywany) return STATUS_ZLY_UCHWYT;
    return zlecenia[h].status;
}

uint32_t POS_GetResponseValue(uint32_t h, const char *nazwa, char *bufor, uint32_t dlg)
{
    char szukane[8];
    char *p, *k;
    if (h >= MAKS || !zlecenia[h].uzywany) return STATUS_ZLY_UCHWYT;
    snprintf(szukane, sizeof szukane, "\t%.2s", nazwa);
    p = strstr(zlecenia[h].odp, szukane);
    if (!p) return BLAD_URZADZENIA + 2;
    p += 3;
    for (k = p; (unsigned char)*k >= 0x20 && *k != '#'; k++) ;
    if (dlg > 0) konwertuj("CP1250", "UTF-8", p, (size_t)(k - p), bufor, dlg);
    return 0;
}

uint32_t POS_DestroyRequest(uint32_t h)
{
    if (h >= MAKS) return STATUS_ZLY_UCHWYT;
    zlecenia[h].uzywany = 0;
    return 0;
}

uint32_t POS_SetDebugLevel(uint32_t h, uint32_t poziom) { (void)h; (void)poziom; return 0; }
uint32_t POS_SetDebugFileName(uint32_t h, const char *plik) { (void)h; (void)plik; return 0; }

static const struct { uint32_t kod; const char *tekst; } bledy[] = {
    { 1, "Nierozpoznana komenda" }, { 2, "Brak obowiązkowego pola" }, { 3, "Błąd konwersji pola" },
    { 5, "Zła suma kontrolna" }, { 15, "Błąd budowy ramki" }, { 382, "Próba wykonania raportu zerowego" },
    { 384, "Brak rekordu w pamięci" }, { 400, "Błędna wartość" }, { 1962, "Wpłata formą płatności wartości 0" },
    { 1984, "Wartość rabatu / narzutu zerowa" }, { 1985, "Wartość po rabacie ujemna lub równa 0" },
    { 2000, "Błąd pola VAT (błędny numer stawki lub nieaktywna stawka)" }, { 2005, "Brak trybu transakcji" },
    { 2006, "Błąd pola cena" }, { 2007, "Błąd pola ilość" }, { 2008, "Błąd kwoty total" },
    { 2035, "Niezerowe totalizery" }, { 2038, "Urządzenie w trybie transakcji" },
    { 2041, "Próba zakończenia pozytywnego paragonu z wartością 0" },
    { 2054, "Formy płatności nie pokrywają kwoty do zapłaty lub reszty" },
    { 2064, "Brak rozpoczęcia wydruku lub transakcji" },
};

const char *POS_GetErrorString(uint32_t status, const char *jezyk)
{
    (void)jezyk;
    if (status == 0) return "OK";
    if (status == STATUS_PENDING) return "Zlecenie w toku";
    if (status == STATUS_BLAD_KOMUNIKACJI) return "Błąd komunikacji z drukarką";
    if (status == STATUS_ZLY_UCHWYT) return "Błędny uchwyt";
    for (size_t i = 0; i < sizeof bledy / sizeof bledy[0]; i++)
        if (status == BLAD_URZADZENIA + bledy[i].kod) return bledy[i].tekst;
    return "Błąd urządzenia";
}
