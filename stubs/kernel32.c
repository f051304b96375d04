/*
 * Stand-in for Windows' kernel32.dll, built as libkernel32.so, so that D3DView's Kernel32 class
 * runs on Linux. Its three functions go to the Linux dynamic loader: LoadLibrary is dlopen,
 * GetProcAddress is dlsym and FreeLibrary is dlclose. A Windows name "x.dll" that dlopen cannot
 * find is tried again as "libx.so", as Mono does for DllImport.
 */
#include <dlfcn.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

void *LoadLibrary(const char *filename)
{
	void *module = dlopen(filename, RTLD_NOW);
	size_t length = strlen(filename);
	char name[4096];
	if (module == NULL && length > 4 && strcasecmp(filename + length - 4, ".dll") == 0)
	{
		snprintf(name, sizeof name, "lib%.*s.so", (int)(length - 4), filename);
		module = dlopen(name, RTLD_NOW);
	}
	return module;
}

int FreeLibrary(void *module)
{
	return dlclose(module) == 0;
}

void *GetProcAddress(void *module, const char *procname)
{
	return dlsym(module, procname);
}
