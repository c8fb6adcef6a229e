/* Stand-in for Windows' dwmapi.dll, built as libdwmapi.so for running ProjectorCast under Mono on X11.
 * Only the functions that src/Native.cs declares. There is no compositor: a thumbnail registers and
 * draws nothing; its id is the source X window, whose size DwmQueryThumbnailSourceSize answers. */
#include <stdint.h>
#include <X11/Xlib.h>

#define E_FAIL ((int)0x80004005)
typedef void *HWND;

static Display *dpy;

int DwmGetWindowAttribute(HWND h, int attribute, void *value, int size)
{
    char *p = value;
    while (size-- > 0) *p++ = 0;
    return 0;
}

int DwmRegisterThumbnail(HWND destination, HWND source, intptr_t *id)
{
    *id = (intptr_t)source;
    return 0;
}

int DwmUnregisterThumbnail(intptr_t id) { return 0; }
int DwmUpdateThumbnailProperties(intptr_t id, const void *properties) { return 0; }

/* A source window that is gone answers BadWindow: ignore that on our own connection, pass the rest on. */
static int (*previous_handler)(Display *, XErrorEvent *);
static int on_error(Display *d, XErrorEvent *e) { return d == dpy ? 0 : previous_handler(d, e); }

int DwmQueryThumbnailSourceSize(intptr_t id, int size[2])
{
    XWindowAttributes a;
    if (!dpy && (dpy = XOpenDisplay(NULL))) previous_handler = XSetErrorHandler(on_error);
    if (!dpy || !XGetWindowAttributes(dpy, (Window)id, &a)) return E_FAIL;
    size[0] = a.width;
    size[1] = a.height;
    return 0;
}
