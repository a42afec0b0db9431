/* Stand-in device file reader shared by the xinput1_4, SDL2 and SDL3 stand-ins (file named by env STUB_DEVICES). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "devices.h"

static int list(const char *text, int max, long *out)
{
    int n = 0;
    while (*text && n < max) {
        char *end;
        long v = strtol(text, &end, 10);
        if (end == text) break;
        out[n++] = v;
        text = *end == ',' ? end + 1 : end;
    }
    return n;
}

static void read_joy(stub_joy *j, char *line)
{
    long v[MAX_BUTTONS];
    int i;
    memset(j, 0, sizeof *j);
    j->player = -1;
    /* name= takes the rest of the line, spaces included. */
    for (char *p = line; (p = strstr(p, "name=")); p++)
        if (p == line || p[-1] == ' ' || p[-1] == '\t') { snprintf(j->name, sizeof j->name, "%s", p + 5); *p = 0; break; }
    for (char *save, *t = strtok_r(line, " \t", &save); t; t = strtok_r(NULL, " \t", &save)) {
        char *eq = strchr(t, '=');
        if (!eq) continue;
        *eq++ = 0;
        if (!strcmp(t, "guid"))
            for (i = 0; i < 16 && eq[2 * i] && eq[2 * i + 1]; i++) {
                char byte[3] = { eq[2 * i], eq[2 * i + 1], 0 };
                j->guid[i] = (unsigned char)strtoul(byte, NULL, 16);
            }
        else if (!strcmp(t, "serial")) {
            j->has_serial = strcmp(eq, "-") != 0;
            snprintf(j->serial, sizeof j->serial, "%s", j->has_serial ? eq : "");
        }
        else if (!strcmp(t, "player")) j->player = atoi(eq);
        else if (!strcmp(t, "axes")) { j->naxes = list(eq, MAX_AXES, v); for (i = 0; i < j->naxes; i++) j->axes[i] = (short)v[i]; }
        else if (!strcmp(t, "buttons")) { j->nbuttons = list(eq, MAX_BUTTONS, v); for (i = 0; i < j->nbuttons; i++) j->buttons[i] = v[i] != 0; }
        else if (!strcmp(t, "hats")) { j->nhats = list(eq, MAX_HATS, v); for (i = 0; i < j->nhats; i++) j->hats[i] = (unsigned char)v[i]; }
    }
}

static void read_pad(stub_devices *d, char *line)
{
    int slot = -1;
    stub_gamepad p = { 0 };
    for (char *save, *t = strtok_r(line, " \t", &save); t; t = strtok_r(NULL, " \t", &save)) {
        char *eq = strchr(t, '=');
        if (!eq) { slot = atoi(t); continue; }
        *eq++ = 0;
        if (!strcmp(t, "buttons")) p.buttons = (unsigned short)strtoul(eq, NULL, 16);
        else if (!strcmp(t, "lt")) p.lt = (unsigned char)atoi(eq);
        else if (!strcmp(t, "rt")) p.rt = (unsigned char)atoi(eq);
        else if (!strcmp(t, "lx")) p.lx = (short)atoi(eq);
        else if (!strcmp(t, "ly")) p.ly = (short)atoi(eq);
        else if (!strcmp(t, "rx")) p.rx = (short)atoi(eq);
        else if (!strcmp(t, "ry")) p.ry = (short)atoi(eq);
    }
    if (slot < 0 || slot > 3) return;
    d->pads[slot].connected = 1;
    d->pads[slot].pad = p;
}

void stub_read_devices(stub_devices *d)
{
    char line[2048];
    const char *path = getenv("STUB_DEVICES");
    FILE *f = path ? fopen(path, "r") : NULL;
    memset(d, 0, sizeof *d);
    if (!f) return;
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        char *s = line + strspn(line, " \t");
        if (!strncmp(s, "pad", 3) && (s[3] == ' ' || s[3] == '\t')) read_pad(d, s + 3);
        else if (!strncmp(s, "joy", 3) && (s[3] == ' ' || s[3] == '\t') && d->njoys < MAX_JOYS) read_joy(&d->joys[d->njoys++], s + 3);
    }
    fclose(f);
}

void stub_guid_text(const unsigned char *guid, char *text, int length)
{
    int i;
    if (!text || length <= 0) return;
    for (i = 0; i < 16 && i < (length - 1) / 2; i++) sprintf(text + 2 * i, "%02x", guid[i]);
    text[2 * i] = 0;
}
