/*
 * Stand-in for kernel32.dll's LoadLibraryW, which Linux lacks: built only off Windows, as
 * libkernel32loader.so next to Quametix.exe. Quametix.exe.config (App.config) points only the
 * LoadLibrary import of kernel32.dll here (HistoryStore loading sqlite/x64/sqlite3.dll); every
 * other kernel32 import is left as Mono resolves it. The library is really loaded with dlopen,
 * so a missing or unloadable file still returns NULL, as LoadLibrary does on Windows.
 */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>

void *LoadLibraryW(const uint16_t *path)
{
    size_t length = 0, out = 0, i;
    char *utf8;
    void *handle;

    if (path == NULL)
        return NULL;
    while (path[length] != 0)
        length++;
    utf8 = malloc(length * 3 + 1);
    if (utf8 == NULL)
        return NULL;
    /* UTF-16 (how Mono passes a CharSet.Unicode string) to UTF-8 (what dlopen takes). */
    for (i = 0; i < length; i++)
    {
        uint32_t c = path[i];
        if (c >= 0xD800 && c <= 0xDBFF && i + 1 < length && path[i + 1] >= 0xDC00 && path[i + 1] <= 0xDFFF)
            c = 0x10000 + ((c - 0xD800) << 10) + (path[++i] - 0xDC00);
        if (c < 0x80)
            utf8[out++] = (char)c;
        else if (c < 0x800)
        {
            utf8[out++] = (char)(0xC0 | (c >> 6));
            utf8[out++] = (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            utf8[out++] = (char)(0xE0 | (c >> 12));
            utf8[out++] = (char)(0x80 | ((c >> 6) & 0x3F));
            utf8[out++] = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            utf8[out++] = (char)(0xF0 | (c >> 18));
            utf8[out++] = (char)(0x80 | ((c >> 12) & 0x3F));
            utf8[out++] = (char)(0x80 | ((c >> 6) & 0x3F));
            utf8[out++] = (char)(0x80 | (c & 0x3F));
        }
    }
    utf8[out] = 0;
    handle = dlopen(utf8, RTLD_NOW | RTLD_GLOBAL);
    free(utf8);
    return handle;
}
