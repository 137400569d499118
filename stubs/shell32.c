/* Stand-in for the Windows shell (shell32.dll) off Windows: SHChangeNotify reports each notification on standard error. */
#include <stdint.h>
#include <stdio.h>

void SHChangeNotify(uint32_t event, uint32_t flags, const uint16_t *item, void *unused)
{
    (void)unused;
    fprintf(stderr, "SHChangeNotify 0x%x 0x%x ", event, flags);
    /* The item is a UTF-16 path; it is written as UTF-8. */
    for (; item && *item; item++) {
        uint32_t c = *item;
        if (c >= 0xD800 && c < 0xDC00 && item[1] >= 0xDC00 && item[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++item - 0xDC00);
        if (c < 0x80) fputc((int)c, stderr);
        else if (c < 0x800) fprintf(stderr, "%c%c", 0xC0 | c >> 6, 0x80 | (c & 0x3F));
        else if (c < 0x10000) fprintf(stderr, "%c%c%c", 0xE0 | c >> 12, 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
        else fprintf(stderr, "%c%c%c%c", 0xF0 | c >> 18, 0x80 | (c >> 12 & 0x3F), 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
    }
    fputc('\n', stderr);
    fflush(stderr);
}
