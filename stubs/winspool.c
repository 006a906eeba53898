/* Stand-in for the three Windows spooler calls that PrinterHealth makes (OpenPrinter, GetPrinter
 * level 6, ClosePrinter), answered from the CUPS queue of the same name through libcups. Nothing
 * else of the spooler is here. Built and installed by stubs/prepare.sh as libwinspool.drv.so,
 * where Mono's DllImport("winspool.drv") finds it. */
#include <cups/cups.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

/* The name arrives as UTF-16; it is kept as UTF-8, the form CUPS uses. */
static char *utf8(const uint16_t *text) {
    size_t length = 0;
    while (text[length]) length++;
    char *out = malloc(length * 4 + 1), *p = out;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length) c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = 0xC0 | (c >> 6); *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | (c >> 12); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | (c >> 18); *p++ = 0x80 | ((c >> 12) & 0x3F); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return out;
}

int OpenPrinter(const uint16_t *name, void **handle, void *defaults) {
    (void)defaults;
    *handle = NULL;
    if (!name) return 0;
    char *queue = utf8(name);
    cups_dest_t *dest = cupsGetNamedDest(CUPS_HTTP_DEFAULT, queue, NULL);
    if (!dest) { free(queue); return 0; }
    cupsFreeDests(1, dest);
    *handle = queue;
    return 1;
}

/* Level 6 is one 32-bit status word: paused 0x1, paper out 0x10, offline 0x80, printing 0x400. */
int GetPrinter(void *handle, uint32_t level, void *buffer, uint32_t size, uint32_t *needed) {
    *needed = 4;
    if (!handle || level != 6 || !buffer || size < 4) return 0;
    cups_dest_t *dest = cupsGetNamedDest(CUPS_HTTP_DEFAULT, (const char *)handle, NULL);
    if (!dest) return 0;
    const char *state = cupsGetOption("printer-state", dest->num_options, dest->options);
    const char *reasons = cupsGetOption("printer-state-reasons", dest->num_options, dest->options);
    uint32_t status = 0;
    if (state && strcmp(state, "5") == 0) status |= 0x1;
    if (state && strcmp(state, "4") == 0) status |= 0x400;
    if (reasons && strstr(reasons, "offline")) status |= 0x80;
    if (reasons && strstr(reasons, "media-empty")) status |= 0x10;
    cupsFreeDests(1, dest);
    memcpy(buffer, &status, 4);
    return 1;
}

int ClosePrinter(void *handle) {
    free(handle);
    return 1;
}
