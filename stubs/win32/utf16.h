/* UTF-16 strings, as the program hands them to the stand-ins, to UTF-8 (the basic plane). */
#include <stddef.h>
#include <stdint.h>

static char *utf8(const uint16_t *s, char *out, size_t size)
{
    size_t n = 0;
    for (; s && *s && n < size - 4; s++) {
        if (*s < 0x80) out[n++] = (char)*s;
        else if (*s < 0x800) { out[n++] = (char)(0xC0 | *s >> 6); out[n++] = (char)(0x80 | (*s & 0x3F)); }
        else { out[n++] = (char)(0xE0 | *s >> 12); out[n++] = (char)(0x80 | (*s >> 6 & 0x3F)); out[n++] = (char)(0x80 | (*s & 0x3F)); }
    }
    out[n] = 0;
    return out;
}
