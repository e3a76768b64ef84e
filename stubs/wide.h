/* UTF-16 strings, as the helper passes them to the kernel32 and user32 stand-ins. */
#include <stdlib.h>
#include <string.h>

typedef unsigned short WCHAR;

/* UTF-16 to UTF-8, with surrogate pairs; prefix goes first. */
static char *utf8(const char *prefix, const WCHAR *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(strlen(prefix) + n * 3 + 1), *o = out + strlen(prefix);
    strcpy(out, prefix);
    for (size_t i = 0; i < n; i++) {
        unsigned c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 63); *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
    }
    *o = 0;
    return out;
}

