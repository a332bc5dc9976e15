/* Stand-in for the one call of Windows' user32.dll that the app makes under Mono:
 * GetLastInputInfo (WindowsInput.Read). It answers from the X server's idle time (XScreenSaver
 * extension) on the clock of Mono's Environment.TickCount (CLOCK_MONOTONIC_COARSE, milliseconds).
 * Without a display it fails, which the app treats as an unreadable input time.
 * Installed as libuser32.so on the system library path, where Mono's DllImport of "user32.dll"
 * finds it. */
#include <stdint.h>
#include <time.h>
#include <X11/Xlib.h>
#include <X11/extensions/scrnsaver.h>

typedef struct { uint32_t cbSize; uint32_t dwTime; } LASTINPUTINFO;

int GetLastInputInfo(LASTINPUTINFO *info)
{
    static Display *display;
    XScreenSaverInfo *saver;
    struct timespec now;
    int ok;
    if (!display) display = XOpenDisplay(NULL);
    if (!display || !(saver = XScreenSaverAllocInfo())) return 0;
    ok = XScreenSaverQueryInfo(display, DefaultRootWindow(display), saver) != 0;
    clock_gettime(CLOCK_MONOTONIC_COARSE, &now);
    if (ok) info->dwTime = (uint32_t)((uint64_t)now.tv_sec * 1000 + now.tv_nsec / 1000000) - (uint32_t)saver->idle;
    XFree(saver);
    return ok;
}
