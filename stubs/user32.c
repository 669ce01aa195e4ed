/* Stand-in for Windows' user32.dll (stubs/): built by stubs/build.sh as a shared library of that
 * very name and found through LD_LIBRARY_PATH. It holds the calls the launcher makes, each answering
 * as Windows does when it knows nothing: no screen metrics, no foreground window, no window shown. */
#include <stdint.h>

int GetSystemMetrics(int index) { (void)index; return 0; }

void *GetForegroundWindow(void) { return 0; }

uint32_t GetWindowThreadProcessId(void *window, uint32_t *process_id)
{
    (void)window;
    if (process_id) *process_id = 0;
    return 0;
}

int ShowWindow(void *window, int command) { (void)window; (void)command; return 0; }

int FlashWindowEx(void *info) { (void)info; return 0; }
