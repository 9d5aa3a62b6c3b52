/* Stand-in for the two calls of Windows' user32 that the splash makes, for Mono on Linux:
   no other process's window is ever in front. */
#include <stdint.h>

void *GetForegroundWindow(void) { return 0; }

uint32_t GetWindowThreadProcessId(void *window, uint32_t *pid)
{
    if (pid) *pid = 0;
    return 0;
}
