/* Stand-in for shlwapi.dll's StrCmpLogicalW (the natural sort of MainForm.CollectFolder), which
 * Linux lacks. Built as libshlwapi.so beside the exe, where Mono finds it for "shlwapi.dll":
 *   gcc -shared -fPIC -O2 -o libshlwapi.so shlwapi.c
 * Compares two UTF-16 strings the way Explorer sorts names: digit runs as numbers, case ignored.
 * Returns -1, 0 or 1. */
#include <stdint.h>
#include <wctype.h>

static int digit(uint16_t c) { return c >= '0' && c <= '9'; }

int StrCmpLogicalW(const uint16_t *a, const uint16_t *b)
{
    while (*a && *b) {
        if (digit(*a) && digit(*b)) {
            const uint16_t *ea, *eb;
            while (*a == '0' && digit(a[1])) a++;              /* leading zeros do not count */
            while (*b == '0' && digit(b[1])) b++;
            for (ea = a; digit(*ea); ea++) ;
            for (eb = b; digit(*eb); eb++) ;
            if (ea - a != eb - b) return ea - a < eb - b ? -1 : 1;  /* more digits = larger */
            for (; a < ea; a++, b++)
                if (*a != *b) return *a < *b ? -1 : 1;
            continue;
        }
        wint_t ca = towlower(*a), cb = towlower(*b);
        if (ca != cb) return ca < cb ? -1 : 1;
        a++; b++;
    }
    return *a ? 1 : *b ? -1 : 0;
}
