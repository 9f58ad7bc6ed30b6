/* Stand-in for the Windows loader's kernel32.dll: the two calls that LoadDalladexEngine makes,
   over dlopen and dlclose. Built with gcc as libkernel32.so; Dalladex.dll.config maps it in. */
#include <dlfcn.h>

void *LoadLibrary ( const char *path )
{
	return dlopen ( path, RTLD_NOW | RTLD_GLOBAL );
}

int FreeLibrary ( void *module )
{
	return dlclose ( module ) == 0;
}
