/* Shared by the stubs/native stand-ins: UTF-16 (Windows' wide strings) to and from UTF-8. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <uchar.h>

#define EXPORT __attribute__((visibility("default")))

static inline void to_utf8(const char16_t *text, char *out, size_t size) {
    size_t used = 0;
    for (; text && *text && used + 4 < size; text++) {
        uint32_t c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++text - 0xDC00);
        if (c < 0x80) out[used++] = (char)c;
        else if (c < 0x800) { out[used++] = 0xC0 | c >> 6; out[used++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[used++] = 0xE0 | c >> 12; out[used++] = 0x80 | (c >> 6 & 0x3F); out[used++] = 0x80 | (c & 0x3F); }
        else { out[used++] = 0xF0 | c >> 18; out[used++] = 0x80 | (c >> 12 & 0x3F); out[used++] = 0x80 | (c >> 6 & 0x3F); out[used++] = 0x80 | (c & 0x3F); }
    }
    out[used] = 0;
}

static inline uint32_t next_utf8(const unsigned char **text) {
    const unsigned char *s = *text;
    uint32_t c = *s++;
    int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
    if (more) c &= 0x3F >> more;
    while (more-- && (*s & 0xC0) == 0x80) c = c << 6 | (*s++ & 0x3F);
    *text = s;
    return c;
}

/* UTF-16 units needed for a UTF-8 text, without the terminator. */
static inline size_t utf16_length(const char *text) {
    size_t length = 0;
    const unsigned char *s = (const unsigned char *)text;
    while (*s) length += next_utf8(&s) >= 0x10000 ? 2 : 1;
    return length;
}

/* Writes at most size units, terminator included. */
static inline void to_utf16(const char *text, char16_t *out, size_t size) {
    size_t used = 0;
    const unsigned char *s = (const unsigned char *)text;
    while (*s && used + 1 < size) {
        uint32_t c = next_utf8(&s);
        if (c >= 0x10000) {
            if (used + 2 >= size) break;
            c -= 0x10000;
            out[used++] = 0xD800 + (c >> 10);
            out[used++] = 0xDC00 + (c & 0x3FF);
        } else out[used++] = (char16_t)c;
    }
    out[used] = 0;
}
