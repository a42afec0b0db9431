/* Stand-in for SDL2.dll: joysticks from the STUB_DEVICES file, read on SDL_Init and SDL_JoystickUpdate. */
#include <string.h>
#include "devices.h"

typedef struct { unsigned char data[16]; } SDL_JoystickGUID;
typedef struct { int index; unsigned char guid[16]; int refs; } SDL_Joystick;

static stub_devices dev;
static SDL_Joystick handles[MAX_JOYS];

static stub_joy *joy_at(int index) { return index >= 0 && index < dev.njoys ? &dev.joys[index] : NULL; }

/* The device behind an open handle, while the same device still holds its line. */
static stub_joy *joy_of(SDL_Joystick *h)
{
    stub_joy *j = h && h->refs > 0 ? joy_at(h->index) : NULL;
    return j && !memcmp(j->guid, h->guid, 16) ? j : NULL;
}

/* SDL2 returns 0 on success. */
EXPORT int SDL_Init(unsigned int flags) { (void)flags; stub_read_devices(&dev); return 0; }

EXPORT void SDL_Quit(void) { memset(handles, 0, sizeof handles); }

EXPORT int SDL_NumJoysticks(void) { return dev.njoys; }

EXPORT SDL_JoystickGUID SDL_JoystickGetDeviceGUID(int index)
{
    SDL_JoystickGUID g = { { 0 } };
    stub_joy *j = joy_at(index);
    if (j) memcpy(g.data, j->guid, 16);
    return g;
}

EXPORT void SDL_JoystickGetGUIDString(SDL_JoystickGUID guid, char *text, int length) { stub_guid_text(guid.data, text, length); }

EXPORT const char *SDL_JoystickNameForIndex(int index) { stub_joy *j = joy_at(index); return j ? j->name : NULL; }

EXPORT int SDL_JoystickGetDevicePlayerIndex(int index) { stub_joy *j = joy_at(index); return j ? j->player : -1; }

EXPORT SDL_Joystick *SDL_JoystickOpen(int index)
{
    stub_joy *j = joy_at(index);
    SDL_Joystick *h;
    if (!j) return NULL;
    h = &handles[index];
    if (!joy_of(h)) { h->index = index; memcpy(h->guid, j->guid, 16); h->refs = 0; }
    h->refs++;
    return h;
}

EXPORT void SDL_JoystickClose(SDL_Joystick *h) { if (h && h->refs > 0) h->refs--; }

EXPORT int SDL_JoystickNumAxes(SDL_Joystick *h) { stub_joy *j = joy_of(h); return j ? j->naxes : -1; }

EXPORT void SDL_JoystickUpdate(void) { stub_read_devices(&dev); }

EXPORT short SDL_JoystickGetAxis(SDL_Joystick *h, int axis) { stub_joy *j = joy_of(h); return j && axis >= 0 && axis < j->naxes ? j->axes[axis] : 0; }
