/* Stand-in for Windows' user32.dll on machines without it (built as libuser32.so).
 * It has only the eleven functions that AutoSaveExpert's Native class imports. There is no
 * keyboard, mouse or window manager here: every window is visible, enabled and restored,
 * nothing is held down, the foreground window is the one last set, and sent keys are
 * printed to standard error instead of being typed. Under Mono an icon handle is a libgdiplus
 * image, so DestroyIcon disposes of that image. */
#include <stdint.h>
#include <stdio.h>
#include <time.h>

typedef struct { uint32_t cbSize, dwTime; } LASTINPUTINFO;
typedef struct { uint16_t wVk, wScan; uint32_t dwFlags, time; void *dwExtraInfo; } KEYBDINPUT;
typedef struct { int32_t dx, dy; uint32_t mouseData, dwFlags, time; void *dwExtraInfo; } MOUSEINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;

static void *foreground;
static uint32_t last_input;

/* The clock of Mono's Environment.TickCount: monotonic milliseconds. */
static uint32_t tick_count(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (uint32_t)(t.tv_sec * 1000 + t.tv_nsec / 1000000);
}

int IsWindowVisible(void *h) { return h != 0; }
int IsWindowEnabled(void *h) { return h != 0; }
int IsIconic(void *h) { (void)h; return 0; }
int ShowWindow(void *h, int cmd) { (void)h; (void)cmd; return 1; }
int GdipDisposeImage(void *image);
int DestroyIcon(void *h) { return GdipDisposeImage(h) == 0; }
int SetForegroundWindow(void *h) { foreground = h; return 1; }
void *GetForegroundWindow(void) { return foreground; }
int16_t GetAsyncKeyState(int vk) { (void)vk; return 0; }
uint32_t MapVirtualKey(uint32_t code, uint32_t map_type) { (void)code; (void)map_type; return 0; }

int GetLastInputInfo(LASTINPUTINFO *p)
{
    p->dwTime = last_input;
    return 1;
}

/* size is the stride of the array, as the caller lays INPUT out. */
uint32_t SendInput(uint32_t n, const char *inputs, int size)
{
    fprintf(stderr, "user32 SendInput:");
    for (uint32_t i = 0; i < n; i++) {
        const INPUT *in = (const INPUT *)(inputs + (size_t)i * size);
        if (in->type == 1)
            fprintf(stderr, " 0x%02X %s", in->u.ki.wVk, (in->u.ki.dwFlags & 2) ? "up" : "down");
    }
    fprintf(stderr, "\n");
    fflush(stderr);
    last_input = tick_count();
    return n;
}
