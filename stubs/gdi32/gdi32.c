/* Stand-in for the one gdi32 call the orchestrator makes, GetDeviceCaps, which Mono's libgdiplus lacks.
 * Built to libgdi32.so beside the executable and mapped by its App.config. The device context is not
 * looked at: the sizes are those of the default screen of the X display. */
#include <X11/Xlib.h>

#define HORZRES 8
#define VERTRES 10
#define DESKTOPVERTRES 117
#define DESKTOPHORZRES 118

int GetDeviceCaps(void *hdc, int index)
{
    Display *display = XOpenDisplay(NULL);
    int value = 0;
    if (display == NULL)
        return 0;
    if (index == HORZRES || index == DESKTOPHORZRES)
        value = DisplayWidth(display, DefaultScreen(display));
    else if (index == VERTRES || index == DESKTOPVERTRES)
        value = DisplayHeight(display, DefaultScreen(display));
    XCloseDisplay(display);
    return value;
}
