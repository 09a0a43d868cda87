/* Stands in for kernel32's module lookup on Linux: GetModuleHandleW/GetModuleHandle find a
   library this process has already loaded (by path or soname) and GetProcAddress finds an
   export, over dlopen/dlsym. HMODULE is the dlopen handle; NULL names the main program. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stddef.h>
#include <stdint.h>

void *GetModuleHandle(const char *name)
{
    void *h = name ? dlopen(name, RTLD_LAZY | RTLD_NOLOAD) : dlopen(NULL, RTLD_LAZY);
    if (!h) { errno = 126; return NULL; }   /* ERROR_MOD_NOT_FOUND */
    dlclose(h);                             /* only looked up: drop the reference dlopen took */
    return h;
}

void *GetModuleHandleW(const uint16_t *name)
{
    char s[1024];
    size_t n = 0;
    if (!name) return GetModuleHandle(NULL);
    for (; *name && n < sizeof s - 3; name++)   /* UTF-16 to UTF-8 */
        if (*name < 0x80) s[n++] = (char)*name;
        else if (*name < 0x800) { s[n++] = (char)(0xC0 | *name >> 6); s[n++] = (char)(0x80 | (*name & 63)); }
        else { s[n++] = (char)(0xE0 | *name >> 12); s[n++] = (char)(0x80 | (*name >> 6 & 63)); s[n++] = (char)(0x80 | (*name & 63)); }
    s[n] = 0;
    return GetModuleHandle(s);
}

void *GetProcAddress(void *module, const char *name)
{
    void *p = module ? dlsym(module, name) : NULL;
    if (!p) errno = 127;                    /* ERROR_PROC_NOT_FOUND */
    return p;
}
