/* Stand-in for Windows' kernel32 on Linux: only SetDllDirectory, which Native (src/Native.cs)
   imports with a UTF-16 path. On Linux the folder's libraries are found through LD_LIBRARY_PATH, which the README's
   start command points at the same folder, so there is nothing to do; it answers nonzero, as Windows does on success. */
#include <stdint.h>

int32_t SetDllDirectory(const uint16_t *path)
{
    return 1;
}
