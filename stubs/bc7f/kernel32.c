/* Stand-in for kernel32.dll's SetDllDirectory, which Bc7fEncoder calls before loading bc7f.dll. */
#include <stdint.h>

#if defined(_WIN32)
#define K32_EXPORT __declspec(dllexport)
#else
#define K32_EXPORT __attribute__((visibility("default")))
#endif

/* .NET on Linux binds this exact name (no W suffix) for the CharSet.Unicode import. The UTF-16 path is
   not needed: .NET already looks for bc7f.dll beside the plugin's assembly. Returns a true BOOL. */
K32_EXPORT int32_t SetDllDirectory(const uint16_t* path)
{
    (void)path;
    return 1;
}
