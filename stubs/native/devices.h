/* Stand-in device file reader shared by the xinput1_4, SDL2 and SDL3 stand-ins (file named by env STUB_DEVICES). */
#ifndef STUB_DEVICES_H
#define STUB_DEVICES_H

#define EXPORT __attribute__((visibility("default")))
#define MAX_JOYS 16
#define MAX_AXES 32
#define MAX_BUTTONS 128
#define MAX_HATS 8

typedef struct {
    unsigned short buttons;
    unsigned char lt, rt;
    short lx, ly, rx, ry;
} stub_gamepad; /* XINPUT_GAMEPAD, 12 bytes */

typedef struct {
    int connected;
    stub_gamepad pad;
} stub_pad;

typedef struct {
    unsigned char guid[16];
    int has_serial;
    char serial[128];
    int player;
    int naxes, nbuttons, nhats;
    short axes[MAX_AXES];
    unsigned char buttons[MAX_BUTTONS];
    unsigned char hats[MAX_HATS];
    char name[256];
} stub_joy;

typedef struct {
    stub_pad pads[4];
    int njoys;
    stub_joy joys[MAX_JOYS];
} stub_devices;

/* Reads the file named by STUB_DEVICES; a missing file gives no devices. */
void stub_read_devices(stub_devices *d);
/* Writes the GUID as lowercase hex into text (at most length-1 digits and a terminator), as SDL does. */
void stub_guid_text(const unsigned char *guid, char *text, int length);

#endif
