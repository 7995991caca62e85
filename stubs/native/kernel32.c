/* Stand-in for kernel32's LoadLibrary, GetProcAddress and FreeLibrary, which Mono lacks: dlopen,
 * dlsym and dlclose. LibGacsClientService.Net.dll.config maps the library's kernel32 imports here. */
#include <dlfcn.h>
#include <stddef.h>
#include <stdint.h>

void *LoadLibrary(const char *fileName)
{
    return fileName ? dlopen(fileName, RTLD_NOW | RTLD_LOCAL) : NULL;
}

void *GetProcAddress(void *module, const char *procName)
{
    return module && procName ? dlsym(module, procName) : NULL;
}

int32_t FreeLibrary(void *module)
{
    return module && dlclose(module) == 0;
}
