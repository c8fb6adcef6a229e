/* Stand-in for Windows' user32.dll, built as libuser32.so for running ProjectorCast under Mono on X11.
 * Only the functions that src/Native.cs declares. The window functions answer from the X server's real
 * top-level windows (HWND = X window id); the rest answer plainly: hotkeys register and never fire,
 * keybd_event prints the key to stderr, the display-configuration calls answer ERROR_NOT_SUPPORTED. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/extensions/XRes.h>

#define ERROR_NOT_SUPPORTED 50
typedef void *HWND;
typedef int (*WNDENUMPROC)(HWND, intptr_t);

static Display *dpy;
static int (*previous_handler)(Display *, XErrorEvent *);

/* A window that is gone answers BadWindow: ignore that on our own connection, pass the rest on. */
static int on_error(Display *d, XErrorEvent *e)
{
    return d == dpy ? 0 : previous_handler(d, e);
}

static Display *x(void)
{
    if (!dpy) {
        dpy = XOpenDisplay(NULL);
        previous_handler = XSetErrorHandler(on_error);
    }
    return dpy;
}

static Window win(HWND h) { return (Window)(uintptr_t)h; }

static int attributes(HWND h, XWindowAttributes *a)
{
    return x() && h && XGetWindowAttributes(dpy, win(h), a);
}

int RegisterHotKey(HWND h, int id, unsigned mods, unsigned vk) { return 1; }
int UnregisterHotKey(HWND h, int id) { return 1; }

void keybd_event(unsigned char vk, unsigned char scan, unsigned flags, uintptr_t extra)
{
    fprintf(stderr, "keybd_event: key 0x%02X %s\n", vk, (flags & 2) ? "up" : "down");
}

int IsWindow(HWND h)
{
    XWindowAttributes a;
    return attributes(h, &a);
}

int IsWindowVisible(HWND h)
{
    XWindowAttributes a;
    return attributes(h, &a) && a.map_state == IsViewable;
}

int IsIconic(HWND h) { return 0; }

/* Top-level windows, top of the stacking order first, as Windows lists them. */
int EnumWindows(WNDENUMPROC proc, intptr_t param)
{
    Window root, parent, *children = NULL;
    unsigned int n, i;
    if (!x() || !XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &children, &n)) return 0;
    for (i = n; i > 0; i--)
        if (!proc((HWND)(uintptr_t)children[i - 1], param)) break;
    if (children) XFree(children);
    return 1;
}

/* The title in UTF-8: _NET_WM_NAME, else WM_NAME. Free with XFree. */
static char *title(HWND h)
{
    XWindowAttributes a;
    Atom type;
    int format;
    unsigned long count, after;
    unsigned char *data = NULL;
    char *name = NULL;
    if (!attributes(h, &a)) return NULL;
    if (XGetWindowProperty(dpy, win(h), XInternAtom(dpy, "_NET_WM_NAME", False), 0, 1024, False,
                           XInternAtom(dpy, "UTF8_STRING", False), &type, &format, &count, &after, &data) == Success && data && count)
        return (char *)data;
    if (data) XFree(data);
    XFetchName(dpy, win(h), &name);
    return name;
}

/* UTF-8 to UTF-16; writes at most max units when out is given, answers the length. */
static int utf16(const char *s, uint16_t *out, int max)
{
    const unsigned char *p = (const unsigned char *)s;
    int n = 0;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && (*p & 0xC0) == 0x80) c = (c << 6) | (*p++ & 0x3F);
        if (c >= 0x10000) {
            if (out && n + 2 <= max) { out[n] = 0xD800 | ((c - 0x10000) >> 10); out[n + 1] = 0xDC00 | (c & 0x3FF); }
            n += 2;
        } else {
            if (out && n + 1 <= max) out[n] = (uint16_t)c;
            n++;
        }
    }
    return n;
}

int GetWindowTextLengthW(HWND h)
{
    char *t = title(h);
    int n = t ? utf16(t, NULL, 0) : 0;
    if (t) XFree(t);
    return n;
}

int GetWindowTextW(HWND h, uint16_t *buf, int max)
{
    char *t;
    int n;
    if (max <= 0) return 0;
    t = title(h);
    n = t ? utf16(t, buf, max - 1) : 0;
    if (n > max - 1) n = max - 1;
    buf[n] = 0;
    if (t) XFree(t);
    return n;
}

/* The process from _NET_WM_PID, else from the X server's record of the client that made the window
 * (X-Resource); the thread id answered is the process id. */
unsigned GetWindowThreadProcessId(HWND h, unsigned *pid)
{
    XWindowAttributes a;
    Atom type;
    int format;
    unsigned long count, after;
    unsigned char *data = NULL;
    unsigned found = 0;
    XResClientIdSpec spec = { win(h), XRES_CLIENT_ID_PID_MASK };
    XResClientIdValue *ids = NULL;
    long n = 0;
    if (attributes(h, &a)) {
        if (XGetWindowProperty(dpy, win(h), XInternAtom(dpy, "_NET_WM_PID", False), 0, 1, False, XA_CARDINAL,
                               &type, &format, &count, &after, &data) == Success && data && count)
            found = (unsigned)*(unsigned long *)data;
        else if (XResQueryClientIds(dpy, 1, &spec, &n, &ids) == Success && n > 0 && XResGetClientPid(&ids[0]) > 0)
            found = (unsigned)XResGetClientPid(&ids[0]);
        if (ids) XResClientIdsDestroy(n, ids);
    }
    if (data) XFree(data);
    if (pid) *pid = found;
    return found;
}

int GetWindowLongW(HWND h, int index) { return 0; }
HWND GetWindow(HWND h, unsigned cmd) { return NULL; }
unsigned GetClassLongW(HWND h, int index) { return 0; }

intptr_t SendMessageTimeoutW(HWND h, int msg, intptr_t w, intptr_t l, unsigned flags, unsigned timeout, intptr_t *result)
{
    if (result) *result = 0;
    return 0;
}

int GetDisplayConfigBufferSizes(unsigned flags, unsigned *paths, unsigned *modes)
{
    *paths = *modes = 0;
    return ERROR_NOT_SUPPORTED;
}

int QueryDisplayConfig(unsigned flags, unsigned *paths, void *pathArray, unsigned *modes, void *modeArray, void *topology)
{
    return ERROR_NOT_SUPPORTED;
}

int DisplayConfigGetDeviceInfo(void *packet) { return ERROR_NOT_SUPPORTED; }
