/* Inlocuitor pentru kernel32.dll din Windows: GetPrivateProfileSection si GetPrivateProfileStringW,
 * cu regulile din Windows: nume de sectiuni si chei fara diferenta intre litere mari si mici, '\' ca separator
 * de cale, implicit la fisier, sectiune sau cheie lipsa. Compilat de build in libkernel32.so langa DraroLio.exe,
 * unde Mono il gaseste pentru DllImport("kernel32"). */
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>
#include <stdint.h>

typedef uint16_t WCHAR;

static FILE *deschide(const char *cale)
{
    char unix_cale[4096];
    size_t i;
    for (i = 0; cale[i] && i < sizeof(unix_cale) - 1; i++)
        unix_cale[i] = cale[i] == '\\' ? '/' : cale[i];
    unix_cale[i] = 0;
    return fopen(unix_cale, "r");
}

static char *taie(char *s)
{
    char *e;
    while (isspace((unsigned char)*s))
        s++;
    e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1]))
        *--e = 0;
    return s;
}

/* Citeste urmatoarea linie din sectiunea ceruta: 1 si linia taiata, 0 la sfarsitul sectiunii sau al fisierului. */
static int linie_din_sectiune(FILE *f, const char *sectiune, int *in_sectiune, char *buf, size_t n, char **linie)
{
    while (fgets(buf, (int)n, f)) {
        char *s = taie(buf);
        if (*s == '[') {
            char *sf = strchr(s, ']');
            if (*in_sectiune)
                return 0;
            if (sf) {
                *sf = 0;
                *in_sectiune = strcasecmp(taie(s + 1), sectiune) == 0;
            }
        } else if (*in_sectiune && *s && *s != ';') {
            *linie = s;
            return 1;
        }
    }
    return 0;
}

int GetPrivateProfileSection(const char *lpAppName, char *lpReturnedString, int nSize, const char *lpFileName)
{
    char buf[4096], *linie;
    int in_sectiune = 0, scrise = 0;
    FILE *f;
    if (nSize < 2)
        return 0;
    f = lpFileName ? deschide(lpFileName) : NULL;
    if (f) {
        while (linie_din_sectiune(f, lpAppName, &in_sectiune, buf, sizeof(buf), &linie)) {
            char *egal = strchr(linie, '=');
            char intrare[4096];
            int n;
            if (egal) {
                *egal = 0;
                snprintf(intrare, sizeof(intrare), "%s=%s", taie(linie), taie(egal + 1));
            } else
                snprintf(intrare, sizeof(intrare), "%s", linie);
            n = (int)strlen(intrare);
            if (scrise + n + 2 > nSize)
                break;
            memcpy(lpReturnedString + scrise, intrare, n + 1);
            scrise += n + 1;
        }
        fclose(f);
    }
    lpReturnedString[scrise] = 0;
    if (scrise == 0)
        lpReturnedString[1] = 0;
    return scrise;
}

static void ingust(const WCHAR *w, char *s, size_t n)
{
    size_t i = 0;
    for (; w && w[i] && i < n - 1; i++)
        s[i] = w[i] < 0x100 ? (char)w[i] : '?';
    s[i] = 0;
}

int GetPrivateProfileStringW(const WCHAR *lpAppName, const WCHAR *lpKeyName, const WCHAR *lpDefault,
                             WCHAR *lpReturnedString, int nSize, const WCHAR *lpFileName)
{
    char sectiune[1024], cheie[1024], cale[4096], buf[4096], rezultat[4096], *linie;
    int in_sectiune = 0, n, i;
    FILE *f;
    if (nSize < 1)
        return 0;
    ingust(lpAppName, sectiune, sizeof(sectiune));
    ingust(lpKeyName, cheie, sizeof(cheie));
    ingust(lpFileName, cale, sizeof(cale));
    ingust(lpDefault, rezultat, sizeof(rezultat));
    f = deschide(cale);
    if (f) {
        while (linie_din_sectiune(f, sectiune, &in_sectiune, buf, sizeof(buf), &linie)) {
            char *egal = strchr(linie, '=');
            if (egal) {
                *egal = 0;
                if (strcasecmp(taie(linie), cheie) == 0) {
                    snprintf(rezultat, sizeof(rezultat), "%s", taie(egal + 1));
                    break;
                }
            }
        }
        fclose(f);
    }
    n = (int)strlen(rezultat);
    if (n > nSize - 1)
        n = nSize - 1;
    for (i = 0; i < n; i++)
        lpReturnedString[i] = (unsigned char)rezultat[i];
    lpReturnedString[n] = 0;
    return n;
}
