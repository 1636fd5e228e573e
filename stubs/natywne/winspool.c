/* Stand-in for the Windows print spooler (winspool.drv, loaded by Mono as libwinspool.drv.so):
 * each RAW job sent to a queue is kept as a file <n>.prn in the folder $ELROLOR_SPOOL/<queue>
 * (default: spool/<queue> in the working folder). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef struct { char katalog[512]; FILE *plik; } drukarka;

int OpenPrinterA(const char *nazwa, void **uchwyt, void *domyslne)
{
    const char *spool = getenv("ELROLOR_SPOOL");
    drukarka *d;
    (void)domyslne;
    if (!nazwa || !*nazwa || strchr(nazwa, '/')) return 0;
    d = calloc(1, sizeof *d);
    snprintf(d->katalog, sizeof d->katalog, "%s", spool && *spool ? spool : "spool");
    mkdir(d->katalog, 0755);
    snprintf(d->katalog + strlen(d->katalog), sizeof d->katalog - strlen(d->katalog), "/%s", nazwa);
    mkdir(d->katalog, 0755);
    *uchwyt = d;
    return 1;
}

int StartDocPrinterA(void *uchwyt, int poziom, void *info)
{
    drukarka *d = uchwyt;
    char plik[600];
    struct stat st;
    (void)poziom; (void)info;
    for (int n = 1; ; n++)
    {
        snprintf(plik, sizeof plik, "%s/%d.prn", d->katalog, n);
        if (stat(plik, &st) != 0) break;
    }
    d->plik = fopen(plik, "wb");
    return d->plik != NULL;
}

int StartPagePrinter(void *uchwyt) { return uchwyt != NULL; }
int EndPagePrinter(void *uchwyt) { return uchwyt != NULL; }

int WritePrinter(void *uchwyt, const void *dane, int dlg, int *zapisane)
{
    drukarka *d = uchwyt;
    *zapisane = d->plik ? (int)fwrite(dane, 1, (size_t)dlg, d->plik) : 0;
    return *zapisane == dlg;
}

int EndDocPrinter(void *uchwyt)
{
    drukarka *d = uchwyt;
    if (d->plik) fclose(d->plik);
    d->plik = NULL;
    return 1;
}

int ClosePrinter(void *uchwyt) { free(uchwyt); return 1; }
