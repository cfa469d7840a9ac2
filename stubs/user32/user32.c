/*
 * Stand-in for Windows' user32.dll on X11 (Linux, Mono): the three calls that the window
 * activity ingestor makes, answered from the X server in DISPLAY through Xlib.
 * - GetForegroundWindow: the focused top-level window; when nothing holds the focus (Xvfb has
 *   no window manager), the top-most viewable top-level window with a name; 0 when none.
 * - GetWindowTextW: that window's title (_NET_WM_NAME, else WM_NAME) as UTF-16.
 * - GetWindowThreadProcessId: its _NET_WM_PID, or 0 where the window has none.
 * Built into libuser32.so, which Mono loads for DllImport("user32.dll").
 */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

static Display *display;
static int (*previous_handler)(Display *, XErrorEvent *);

/* A window may vanish between two calls: errors on this connection are ignored. */
static int on_error(Display *d, XErrorEvent *e)
{
    if (d != display && previous_handler)
        return previous_handler(d, e);
    return 0;
}

static Display *open_display(void)
{
    if (!display && (display = XOpenDisplay(NULL)) != NULL)
        previous_handler = XSetErrorHandler(on_error);
    return display;
}

static unsigned char *get_property(Window w, const char *name, Atom type, unsigned long *count)
{
    Atom actual;
    int format;
    unsigned long after;
    unsigned char *data = NULL;
    *count = 0;
    if (XGetWindowProperty(display, w, XInternAtom(display, name, False), 0, 4096, False, type,
                           &actual, &format, count, &after, &data) != Success || actual == None) {
        if (data)
            XFree(data);
        return NULL;
    }
    return data;
}

/* The title as UTF-8 (malloc'd), or NULL. */
static char *window_title(Window w)
{
    unsigned long count;
    char *title = NULL;
    unsigned char *data = get_property(w, "_NET_WM_NAME", XInternAtom(display, "UTF8_STRING", False), &count);
    if (data && count > 0)
        title = strndup((char *)data, count);
    else {
        char *name = NULL;
        if (XFetchName(display, w, &name) && name)
            title = strdup(name);
        if (name)
            XFree(name);
    }
    if (data)
        XFree(data);
    return title;
}

static Window top_level(Window w)
{
    Window root, parent, *children;
    unsigned int n;
    while (XQueryTree(display, w, &root, &parent, &children, &n)) {
        if (children)
            XFree(children);
        if (parent == root || parent == None)
            return w;
        w = parent;
    }
    return None;
}

uintptr_t GetForegroundWindow(void)
{
    Window focus, root, parent, *children = NULL, found = None;
    int revert;
    unsigned int n;
    if (!open_display())
        return 0;
    XGetInputFocus(display, &focus, &revert);
    if (focus != None && focus != PointerRoot && (found = top_level(focus)) != None)
        return found;
    if (!XQueryTree(display, DefaultRootWindow(display), &root, &parent, &children, &n))
        return 0;
    /* Children come bottom to top: the last viewable named one is the top-most. */
    while (n-- > 0 && found == None) {
        XWindowAttributes attributes;
        char *title;
        if (!XGetWindowAttributes(display, children[n], &attributes) || attributes.map_state != IsViewable)
            continue;
        if ((title = window_title(children[n])) != NULL) {
            if (*title)
                found = children[n];
            free(title);
        }
    }
    if (children)
        XFree(children);
    return found;
}

int GetWindowTextW(uintptr_t window, uint16_t *buffer, int max_count)
{
    char *title;
    const unsigned char *p;
    int length = 0;
    if (max_count <= 0 || !open_display() || !window || !(title = window_title((Window)window)))
        return 0;
    for (p = (const unsigned char *)title; *p && length < max_count - 1;) {
        uint32_t c = *p++;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= extra ? 0x3F >> extra : 0x7F;
        for (; extra > 0 && (*p & 0xC0) == 0x80; extra--)
            c = (c << 6) | (*p++ & 0x3F);
        if (c >= 0x10000) {
            if (length + 2 > max_count - 1)
                break;
            c -= 0x10000;
            buffer[length++] = (uint16_t)(0xD800 | (c >> 10));
            c = 0xDC00 | (c & 0x3FF);
        }
        buffer[length++] = (uint16_t)c;
    }
    buffer[length] = 0;
    free(title);
    return length;
}

uint32_t GetWindowThreadProcessId(uintptr_t window, uint32_t *process_id)
{
    unsigned long count;
    unsigned char *data;
    uint32_t pid = 0;
    if (open_display() && window
        && (data = get_property((Window)window, "_NET_WM_PID", XA_CARDINAL, &count)) != NULL) {
        if (count > 0)
            pid = (uint32_t)*(unsigned long *)data;
        XFree(data);
    }
    if (process_id)
        *process_id = pid;
    return pid ? 1 : 0;
}
