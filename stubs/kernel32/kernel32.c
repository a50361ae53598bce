/* Stand-in for kernel32's LoadLibrary, GetProcAddress and FreeLibrary, which DetailManager calls to load the
   detail modules: the same three calls over dlopen, dlsym and dlclose. AtsPlugin.dll.config maps kernel32.dll
   here on every system but Windows. */
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>

void *LoadLibrary(const char *filename)
{
    char *path = strdup(filename);
    for (char *p = path; *p; p++)
    {
        if (*p == '\\')
        {
            *p = '/';
        }
    }
    void *module = dlopen(path, RTLD_NOW);
    free(path);
    return module;
}

void *GetProcAddress(void *module, const char *name)
{
    return dlsym(module, name);
}

int FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}
