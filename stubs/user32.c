/* Stand-in for Windows' user32.dll, whose desktop the host provides: the four calls that ProcessAudio's --list
   makes, answered from the X server that DISPLAY names. Top-level windows are the children of the root window;
   a window's process is its _NET_WM_PID, its title _NET_WM_NAME (UTF-8) or else WM_NAME (STRING, Latin-1). */
#include <iconv.h>
#include <stdint.h>
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>

typedef int (*EnumCallback)(void *window, void *param);

/* A window that is destroyed while it is read is skipped, not fatal as under Xlib's default handler. */
static int ignore(Display *display, XErrorEvent *error) { return 0; }

static Display *display(void)
{
    static Display *opened;
    if (!opened && (opened = XOpenDisplay(NULL))) XSetErrorHandler(ignore);
    return opened;
}

/* The property's items, or NULL where the window has none of that name and type; XFree frees them. */
static unsigned char *property(Window window, const char *name, Atom type, unsigned long *count)
{
    Atom actual; int format; unsigned long after; unsigned char *data = NULL;
    if (XGetWindowProperty(display(), window, XInternAtom(display(), name, False), 0, 65536, False, type,
                           &actual, &format, count, &after, &data) != Success || actual != type) {
        if (data) XFree(data);
        return NULL;
    }
    return data;
}

int EnumWindows(EnumCallback callback, void *param)
{
    Window root, parent, *children; unsigned int count, i;
    if (!display() || !XQueryTree(display(), DefaultRootWindow(display()), &root, &parent, &children, &count))
        return 0;
    for (i = 0; i < count && callback((void *)(uintptr_t)children[i], param); i++) {}
    if (children) XFree(children);
    return 1;
}

int IsWindowVisible(void *window)
{
    XWindowAttributes attributes;
    return XGetWindowAttributes(display(), (Window)(uintptr_t)window, &attributes) &&
           attributes.map_state == IsViewable;
}

/* There is no thread to name, so the thread id returned is 0. */
unsigned int GetWindowThreadProcessId(void *window, unsigned int *pid)
{
    unsigned long count;
    unsigned char *data = property((Window)(uintptr_t)window, "_NET_WM_PID", XA_CARDINAL, &count);
    *pid = data && count > 0 ? (unsigned int)*(unsigned long *)data : 0;
    if (data) XFree(data);
    return 0;
}

/* At most count-1 UTF-16 units of the title and a terminating 0; returns the units written. */
int GetWindowText(void *window, uint16_t *text, int count)
{
    unsigned long length = 0; const char *charset = "UTF-8";
    unsigned char *data = property((Window)(uintptr_t)window, "_NET_WM_NAME",
                                   XInternAtom(display(), "UTF8_STRING", False), &length);
    if (!data && (data = property((Window)(uintptr_t)window, "WM_NAME", XA_STRING, &length))) charset = "ISO-8859-1";
    char *in = (char *)data, *out = (char *)text;
    size_t left = length, room = (size_t)(count - 1) * 2;
    iconv_t convert = iconv_open("UTF-16LE", charset);
    iconv(convert, &in, &left, &out, &room);
    iconv_close(convert);
    if (data) XFree(data);
    *(uint16_t *)out = 0;
    return (int)((uint16_t *)out - text);
}
