/* Stand-in for Windows' kernel32.dll: the LoadLibrary, GetProcAddress and FreeLibrary that
 * KeyShieldClient imports, over dlopen/dlsym/dlclose. Mono looks these up in the process itself,
 * so this library is preloaded with LD_PRELOAD (see with-keyshield.sh). */
#include <dlfcn.h>

void *LoadLibrary(const char *name)
{
    return dlopen(name, RTLD_NOW);
}

void *GetProcAddress(void *module, const char *name)
{
    return dlsym(module, name);
}

int FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}
