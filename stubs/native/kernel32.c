/*
 * Stand-in for the four kernel32.dll functions the Toolset plugin calls to load its native
 * compiler (LoadLibraryExW, GetProcAddress, FreeLibrary, GetModuleHandleExW for pinning), over
 * dlopen and dlsym, so the plugin runs under Mono on Linux. The plugin's leg_compiler.dll.config
 * maps kernel32.dll to this library.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>

#define EXPORT __attribute__((visibility("default")))
#define PIN 0x1u

/* Mono passes wide strings as UTF-16; the file system wants UTF-8. */
static char *utf8(const uint16_t *text)
{
    size_t length = 0, n = 0;
    while (text[length]) length++;
    char *out = malloc(length * 3 + 1);
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | (c >> 12 & 0x3F)); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
    return out;
}

EXPORT void *LoadLibraryExW(const uint16_t *name, void *file, uint32_t flags)
{
    (void)file; (void)flags;
    if (!name) { errno = EINVAL; return NULL; }
    char *path = utf8(name);
    void *module = dlopen(path, RTLD_NOW | RTLD_LOCAL);
    free(path);
    if (!module) errno = ENOENT;
    return module;
}

EXPORT void *GetProcAddress(void *module, const char *name)
{
    return module && name ? dlsym(module, name) : NULL;
}

EXPORT int FreeLibrary(void *module)
{
    return module && dlclose(module) == 0;
}

/* Pinning: the module is opened once more with RTLD_NODELETE, so it is never unloaded. */
EXPORT int GetModuleHandleExW(uint32_t flags, const uint16_t *name, void **module)
{
    if (!name || !module) { errno = EINVAL; return 0; }
    char *path = utf8(name);
    *module = dlopen(path, RTLD_NOW | RTLD_NOLOAD | (flags & PIN ? RTLD_NODELETE : 0));
    free(path);
    if (!*module) { errno = ENOENT; return 0; }
    return 1;
}
