/* Stand-in for the two Kernel32.dll functions that WinSCardNative imports: a module is a dlopen
   handle and an exported name is looked up with dlsym. */
#include <dlfcn.h>
#include <stddef.h>

void *LoadLibrary(const char *lpLibFileName)
{
    return dlopen(lpLibFileName, RTLD_NOW);
}

void *GetProcAddress(void *hModule, const char *lpProcName)
{
    return hModule == NULL ? NULL : dlsym(hModule, lpProcName);
}
