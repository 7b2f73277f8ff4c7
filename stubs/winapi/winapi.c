/*
 * Stand-in for the Windows API functions the program reaches by DllImport, mapped in with Mono
 * <dllmap> entries: kernel32's LoadLibrary, GetProcAddress, FreeLibrary and SetDllDirectory
 * (ZALVINIA.LprEngine/NativeBackground.cs, over dlopen, dlsym and dlclose) and advapi32's
 * SetServiceStatus (SPZServerSerivce/SPZServerService.cs).
 */
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

/*
 * A path the file isn't found at is tried from the root as well: the caller builds the path from
 * the assembly's "file:///" code base with 8 characters removed, which leaves it without its
 * leading '/' (Windows would have found it from its drive letter).
 */
EXPORT void *LoadLibrary(const char *lpFileName)
{
    if (access(lpFileName, F_OK) != 0 && lpFileName[0] != '/')
    {
        char *rooted = malloc(strlen(lpFileName) + 2);
        rooted[0] = '/';
        strcpy(rooted + 1, lpFileName);
        void *h = access(rooted, F_OK) == 0 ? dlopen(rooted, RTLD_NOW) : NULL;
        free(rooted);
        if (h)
            return h;
    }
    return dlopen(lpFileName, RTLD_NOW);
}

EXPORT void *GetProcAddress(void *hModule, const char *procedureName)
{
    return dlsym(hModule, procedureName);
}

EXPORT int FreeLibrary(void *library)
{
    return dlclose(library) == 0;
}

/*
 * On Windows the folder lets the native library find its own dependencies beside it; the stand-in
 * engine's dependencies are system libraries the dynamic linker finds, so nothing is left to do.
 */
EXPORT int SetDllDirectory(const char *lpPathName)
{
    return 1;
}

/* No service control manager here: every status report succeeds. */
EXPORT int SetServiceStatus(void *hServiceStatus, void *lpServiceStatus)
{
    return 1;
}
