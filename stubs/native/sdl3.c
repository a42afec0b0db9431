/* Stand-in for SDL3.dll: joysticks and button-down events from the STUB_DEVICES file, read on every pump and poll. */
#include <stdbool.h>
#include <stdlib.h>
#include <string.h>
#include "devices.h"

typedef struct { unsigned char data[16]; } SDL_GUID;
typedef struct { unsigned int id; unsigned char guid[16]; int refs; } SDL_Joystick;

#define EVENT_SIZE 128
#define QUEUE 1024
#define JOYSTICK_BUTTON_DOWN 0x603

static stub_devices dev;
static unsigned char was_down[MAX_JOYS][MAX_BUTTONS];
static SDL_Joystick handles[MAX_JOYS];
static unsigned char queue[QUEUE][EVENT_SIZE];
static int head, queued;

static bool push(const void *event)
{
    if (queued == QUEUE) return false;
    memcpy(queue[(head + queued++) % QUEUE], event, EVENT_SIZE);
    return true;
}

/* Reads the file again; with events set, each button that went from up to down queues a button-down event. */
static void refresh(bool events)
{
    int j, b;
    stub_read_devices(&dev);
    for (j = 0; j < MAX_JOYS; j++)
        for (b = 0; b < MAX_BUTTONS; b++) {
            unsigned char down = j < dev.njoys && dev.joys[j].buttons[b];
            if (events && down && !was_down[j][b]) {
                unsigned char e[EVENT_SIZE] = { 0 };
                unsigned int type = JOYSTICK_BUTTON_DOWN, which = j + 1;
                memcpy(e, &type, 4); memcpy(e + 16, &which, 4); e[20] = (unsigned char)b; e[21] = 1;
                push(e);
            }
            was_down[j][b] = down;
        }
}

static stub_joy *joy_for_id(unsigned int id) { return id >= 1 && id <= (unsigned int)dev.njoys ? &dev.joys[id - 1] : NULL; }

/* The device behind an open handle, while the same device still holds its line. */
static stub_joy *joy_of(SDL_Joystick *h)
{
    stub_joy *j = h && h->refs > 0 ? joy_for_id(h->id) : NULL;
    return j && !memcmp(j->guid, h->guid, 16) ? j : NULL;
}

EXPORT bool SDL_Init(unsigned int flags) { (void)flags; refresh(false); return true; }

EXPORT void SDL_Quit(void) { memset(handles, 0, sizeof handles); head = queued = 0; }

EXPORT void SDL_free(void *p) { free(p); }

EXPORT unsigned int *SDL_GetJoysticks(int *count)
{
    unsigned int *ids = malloc((dev.njoys + 1) * sizeof *ids);
    int i;
    if (!ids) return NULL;
    for (i = 0; i < dev.njoys; i++) ids[i] = i + 1;
    ids[dev.njoys] = 0;
    if (count) *count = dev.njoys;
    return ids;
}

EXPORT SDL_GUID SDL_GetJoystickGUIDForID(unsigned int id)
{
    SDL_GUID g = { { 0 } };
    stub_joy *j = joy_for_id(id);
    if (j) memcpy(g.data, j->guid, 16);
    return g;
}

EXPORT void SDL_GUIDToString(SDL_GUID guid, char *text, int length) { stub_guid_text(guid.data, text, length); }

EXPORT const char *SDL_GetJoystickNameForID(unsigned int id) { stub_joy *j = joy_for_id(id); return j ? j->name : NULL; }

EXPORT int SDL_GetJoystickPlayerIndexForID(unsigned int id) { stub_joy *j = joy_for_id(id); return j ? j->player : -1; }

EXPORT SDL_Joystick *SDL_OpenJoystick(unsigned int id)
{
    stub_joy *j = joy_for_id(id);
    SDL_Joystick *h;
    if (!j) return NULL;
    h = &handles[id - 1];
    /* Opening an open joystick gives the same handle again, counted. */
    if (!joy_of(h)) { h->id = id; memcpy(h->guid, j->guid, 16); h->refs = 0; }
    h->refs++;
    return h;
}

EXPORT void SDL_CloseJoystick(SDL_Joystick *h) { if (h && h->refs > 0) h->refs--; }

EXPORT bool SDL_JoystickConnected(SDL_Joystick *h) { return joy_of(h) != NULL; }

EXPORT unsigned int SDL_GetJoystickID(SDL_Joystick *h) { return joy_of(h) ? h->id : 0; }

EXPORT const char *SDL_GetJoystickSerial(SDL_Joystick *h) { stub_joy *j = joy_of(h); return j && j->has_serial ? j->serial : NULL; }

EXPORT int SDL_GetNumJoystickAxes(SDL_Joystick *h) { stub_joy *j = joy_of(h); return j ? j->naxes : -1; }
EXPORT int SDL_GetNumJoystickButtons(SDL_Joystick *h) { stub_joy *j = joy_of(h); return j ? j->nbuttons : -1; }
EXPORT int SDL_GetNumJoystickHats(SDL_Joystick *h) { stub_joy *j = joy_of(h); return j ? j->nhats : -1; }

EXPORT short SDL_GetJoystickAxis(SDL_Joystick *h, int i) { stub_joy *j = joy_of(h); return j && i >= 0 && i < j->naxes ? j->axes[i] : 0; }
EXPORT bool SDL_GetJoystickButton(SDL_Joystick *h, int i) { stub_joy *j = joy_of(h); return j && i >= 0 && i < j->nbuttons && j->buttons[i]; }
EXPORT unsigned char SDL_GetJoystickHat(SDL_Joystick *h, int i) { stub_joy *j = joy_of(h); return j && i >= 0 && i < j->nhats ? j->hats[i] : 0; }

EXPORT void SDL_PumpEvents(void) { refresh(true); }

/* Pumps, then takes the oldest event; a null event only tells whether one waits. */
EXPORT bool SDL_PollEvent(void *event)
{
    refresh(true);
    if (!queued) return false;
    if (!event) return true;
    memcpy(event, queue[head], EVENT_SIZE);
    head = (head + 1) % QUEUE; queued--;
    return true;
}

EXPORT bool SDL_PushEvent(const void *event) { return event && push(event); }
