/* Stand-in for Windows' xinput1_4.dll (stubs/): built by stubs/build.sh as a shared library of that
 * very name and found through LD_LIBRARY_PATH. XInputGetState answers 0 (ERROR_SUCCESS, an idle pad)
 * for the slots that STUB_XINPUT_SLOTS lists as connected, numbered 1 to 4 ("1,3"), and
 * ERROR_DEVICE_NOT_CONNECTED for the others. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_SUCCESS 0
#define ERROR_DEVICE_NOT_CONNECTED 1167

typedef struct
{
    uint32_t packet_number;
    uint16_t buttons;
    uint8_t left_trigger, right_trigger;
    int16_t thumb_lx, thumb_ly, thumb_rx, thumb_ry;
} xinput_state;

uint32_t XInputGetState(uint32_t user_index, xinput_state *state)
{
    const char *slots = getenv("STUB_XINPUT_SLOTS");
    if (user_index < 4 && slots != NULL && strchr(slots, '1' + (int)user_index) != NULL)
    {
        memset(state, 0, sizeof *state);
        return ERROR_SUCCESS;
    }
    return ERROR_DEVICE_NOT_CONNECTED;
}
