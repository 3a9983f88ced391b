/* Stand-in for Windows' kernel32.dll: the four imports of DelphiDLL (006_CrossTalkRight),
   doing the real work over dlopen, dlsym, dlclose and the thread id. Reached through the
   dllmap in CrossTalkRight.dll.config. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <unistd.h>
#include <sys/syscall.h>

void *LoadLibrary(const char *path)
{
  return dlopen(path, RTLD_NOW);
}

void *GetProcAddress(void *module, const char *name)
{
  return dlsym(module, name);
}

int FreeLibrary(void *module)
{
  return dlclose(module) == 0;
}

uint32_t GetCurrentThreadId(void)
{
  return (uint32_t)syscall(SYS_gettid);
}
