/* Stand-in for kernel32's MoveFileEx under Mono on Linux, where kernel32.dll does not exist.
   BrivoBex.exe.config maps the P/Invoke here. Paths arrive as UTF-16 and are renamed as UTF-8;
   MOVEFILE_REPLACE_EXISTING (1) lets the rename replace the target. Returns nonzero on success. */
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

static char *utf8(const unsigned short *s)
{
    size_t n = 0, i = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1);
    if (!out) return NULL;
    for (size_t k = 0; k < n; k++)
    {
        unsigned c = s[k];
        if (c >= 0xD800 && c < 0xDC00 && s[k + 1] >= 0xDC00 && s[k + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++k] - 0xDC00);
        if (c < 0x80) out[i++] = c;
        else if (c < 0x800) { out[i++] = 0xC0 | c >> 6; out[i++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[i++] = 0xE0 | c >> 12; out[i++] = 0x80 | (c >> 6 & 0x3F); out[i++] = 0x80 | (c & 0x3F); }
        else { out[i++] = 0xF0 | c >> 18; out[i++] = 0x80 | (c >> 12 & 0x3F); out[i++] = 0x80 | (c >> 6 & 0x3F); out[i++] = 0x80 | (c & 0x3F); }
    }
    out[i] = 0;
    return out;
}

int MoveFileEx(const unsigned short *existing, const unsigned short *replacement, unsigned flags)
{
    char *from = utf8(existing), *to = utf8(replacement);
    int ok = from && to && ((flags & 1) || access(to, F_OK) != 0) && rename(from, to) == 0;
    free(from);
    free(to);
    return ok;
}
