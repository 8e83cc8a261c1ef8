/*
 * Stand-in for the kernel32 calls that DLLWrapper makes, over dlopen/dlsym/dlclose. Linked
 * with rpath $ORIGIN, so that a bare name such as VIEW_SIGN.dll is found beside the exe first.
 * Failures leave the Windows error code in errno, where Mono reads the last error.
 */
#include <dlfcn.h>
#include <errno.h>

#define ERROR_MOD_NOT_FOUND  126
#define ERROR_PROC_NOT_FOUND 127

void *LoadLibraryA(const char *lpFileName)
{
    void *h = dlopen(lpFileName, RTLD_NOW);
    if (!h)
        errno = ERROR_MOD_NOT_FOUND;
    return h;
}

void *GetProcAddress(void *hModule, const char *lpProcName)
{
    void *p = dlsym(hModule, lpProcName);
    if (!p)
        errno = ERROR_PROC_NOT_FOUND;
    return p;
}

int FreeLibrary(void *hModule)
{
    return dlclose(hModule) == 0;
}
