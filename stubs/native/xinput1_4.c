/* Stand-in for xinput1_4.dll: the pad of each slot comes from the STUB_DEVICES file, read on every call. */
#include <string.h>
#include "devices.h"

typedef struct {
    unsigned int packet;
    stub_gamepad pad;
} xinput_state; /* XINPUT_STATE, 16 bytes */

static stub_gamepad last[4];
static unsigned int packets[4];

EXPORT unsigned int XInputGetState(unsigned int slot, xinput_state *state)
{
    stub_devices d;
    if (slot > 3 || !state) return 160; /* ERROR_BAD_ARGUMENTS */
    stub_read_devices(&d);
    if (!d.pads[slot].connected) { memset(state, 0, sizeof *state); return 1167; } /* ERROR_DEVICE_NOT_CONNECTED */
    /* The packet number changes only when the state does. */
    if (!packets[slot] || memcmp(&last[slot], &d.pads[slot].pad, sizeof last[slot])) { packets[slot]++; last[slot] = d.pads[slot].pad; }
    state->packet = packets[slot];
    state->pad = d.pads[slot].pad;
    return 0;
}
