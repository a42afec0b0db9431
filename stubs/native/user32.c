/* Stand-in for user32.dll: SendInput logs to STUB_SENDINPUT_LOG, foreground process from the pid in the STUB_FOREGROUND file. */
#include <stdio.h>
#include <stdint.h>
#include <stdlib.h>
#define EXPORT __attribute__((visibility("default")))

/* The game window: a 1920x1080 client area at the screen origin. */
#define WIDTH 1920
#define HEIGHT 1080

typedef struct { int x, y; } POINT;
typedef struct { int left, top, right, bottom; } RECT;
typedef struct { int dx, dy; unsigned int mouseData, dwFlags, time; uintptr_t extra; } MOUSEINPUT;
typedef struct { unsigned short wVk, wScan; unsigned int dwFlags, time; uintptr_t extra; } KEYBDINPUT;
typedef struct { unsigned int uMsg; unsigned short wParamL, wParamH; } HARDWAREINPUT;
typedef struct { unsigned int type; union { MOUSEINPUT mi; KEYBDINPUT ki; HARDWAREINPUT hi; } u; } INPUT; /* 40 bytes on 64-bit */

static POINT cursor;

static FILE *open_log(void)
{
    const char *path = getenv("STUB_SENDINPUT_LOG");
    return path ? fopen(path, "a") : NULL;
}

EXPORT uintptr_t GetForegroundWindow(void)
{
    /* The window handle is the foreground process id; 0 when the file names none. */
    const char *path = getenv("STUB_FOREGROUND");
    FILE *f = path ? fopen(path, "r") : NULL;
    unsigned int pid = 0;
    if (!f) return 0;
    if (fscanf(f, "%u", &pid) != 1) pid = 0;
    fclose(f);
    return pid;
}

EXPORT unsigned int GetWindowThreadProcessId(uintptr_t hwnd, unsigned int *pid)
{
    if (pid) *pid = (unsigned int)hwnd;
    return (unsigned int)hwnd;
}

EXPORT unsigned int SendInput(unsigned int count, const INPUT *inputs, int size)
{
    unsigned int i;
    FILE *log;
    if (size != (int)sizeof(INPUT)) return 0;
    log = open_log();
    if (!log && getenv("STUB_SENDINPUT_LOG")) return 0;
    for (i = 0; log && i < count; i++) {
        const INPUT *in = &inputs[i];
        if (in->type == 0)
            fprintf(log, "mouse dx=%d dy=%d flags=0x%X data=%u\n", in->u.mi.dx, in->u.mi.dy, in->u.mi.dwFlags, in->u.mi.mouseData);
        else if (in->type == 1)
            fprintf(log, "key vk=0x%X scan=0x%X flags=0x%X\n", in->u.ki.wVk, in->u.ki.wScan, in->u.ki.dwFlags);
        else
            fprintf(log, "hardware msg=0x%X\n", in->u.hi.uMsg);
    }
    if (log) fclose(log);
    return count;
}

EXPORT int GetClientRect(uintptr_t hwnd, RECT *rect)
{
    if (!hwnd || !rect) return 0;
    rect->left = rect->top = 0; rect->right = WIDTH; rect->bottom = HEIGHT;
    return 1;
}

EXPORT int ClientToScreen(uintptr_t hwnd, POINT *point)
{
    /* The client area starts at the screen origin, so the point is unchanged. */
    return hwnd && point;
}

EXPORT int SetCursorPos(int x, int y)
{
    FILE *log = open_log();
    /* Windows keeps the cursor on the screen. */
    cursor.x = x < 0 ? 0 : x >= WIDTH ? WIDTH - 1 : x;
    cursor.y = y < 0 ? 0 : y >= HEIGHT ? HEIGHT - 1 : y;
    if (log) { fprintf(log, "cursor x=%d y=%d\n", cursor.x, cursor.y); fclose(log); }
    return 1;
}

EXPORT int GetCursorPos(POINT *point)
{
    if (!point) return 0;
    *point = cursor;
    return 1;
}

/* No window holds the mouse capture here. */
EXPORT int ReleaseCapture(void) { return 1; }

/* There is no window to receive the message, so nothing handles it. */
EXPORT intptr_t SendMessageA(uintptr_t hwnd, unsigned int message, uintptr_t w, intptr_t l)
{
    (void)hwnd; (void)message; (void)w; (void)l;
    return 0;
}
