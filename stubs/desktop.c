/*
 * Stand-in for the Windows desktop that ShowKeyboard drives: the user32.dll, dwmapi.dll and
 * ole32.dll members it calls, over an X server. Mono loads this one library as libuser32.so,
 * libdwmapi.so and libole32.so. A window handle is an X window id, and the top-level windows
 * are the root window's children. Each change is synced so that other processes see it at once.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>

typedef int BOOL;
typedef int32_t HRESULT;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { int32_t Left, Top, Right, Bottom; } RECT;
typedef struct { int32_t cbSize; RECT rcMonitor, rcWork; int32_t dwFlags; } MONITORINFO;

#define SW_HIDE 0
#define SW_SHOW 5
#define SWP_NOSIZE 0x1
#define SWP_NOMOVE 0x2
#define SWP_SHOWWINDOW 0x40
#define WM_SYSCOMMAND 0x112
#define SC_CLOSE 0xF060
#define SM_DIGITIZER 94
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)
#define E_NOINTERFACE ((HRESULT)0x80004002)

static Display *dpy;

static int ignore_error(Display *d, XErrorEvent *e) { return 0; }  // a window may vanish meanwhile

static Display *display(void)
{
    if (!dpy) { dpy = XOpenDisplay(NULL); XSetErrorHandler(ignore_error); }
    return dpy;
}

uintptr_t GetDesktopWindow(void) { return DefaultRootWindow(display()); }

// The first 32-bit item of a window property, or 0 when it is not set.
static unsigned long property(Window w, const char *name)
{
    Atom type; int format; unsigned long n, left, value = 0; unsigned char *data = NULL;
    display();
    if (XGetWindowProperty(dpy, w, XInternAtom(dpy, name, False), 0, 1, False, AnyPropertyType,
            &type, &format, &n, &left, &data) == Success && data && n > 0 && format == 32)
        value = ((unsigned long *)data)[0];
    if (data) XFree(data);
    return value;
}

typedef BOOL (*EnumWindowsProc)(uintptr_t hwnd, intptr_t lParam);

BOOL EnumWindows(EnumWindowsProc proc, intptr_t lParam)
{
    Window root, parent, *children = NULL; unsigned int n;
    display();
    if (!XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &children, &n)) return 0;
    for (unsigned int i = 0; i < n && proc(children[i], lParam); i++) {}
    if (children) XFree(children);
    return 1;
}

static const char *find_class, *find_title;
static uintptr_t found;

static BOOL match(uintptr_t hwnd, intptr_t lParam)
{
    XClassHint hint = { NULL, NULL };
    char *name = NULL;
    BOOL hit = XGetClassHint(dpy, hwnd, &hint) && hint.res_class && !strcmp(hint.res_class, find_class)
        && (!find_title || (XFetchName(dpy, hwnd, &name) && !strcmp(name, find_title)));
    if (hint.res_name) XFree(hint.res_name);
    if (hint.res_class) XFree(hint.res_class);
    if (name) XFree(name);
    if (hit) found = hwnd;
    return !hit;
}

uintptr_t FindWindow(const char *cls, const char *title)
{
    find_class = cls; find_title = title; found = 0;
    EnumWindows(match, 0);
    return found;
}

uint32_t GetWindowThreadProcessId(uintptr_t hwnd, uint32_t *pid)
{
    *pid = property(hwnd, "_NET_WM_PID");
    return *pid;
}

BOOL IsWindowVisible(uintptr_t hwnd)
{
    XWindowAttributes a;
    return XGetWindowAttributes(display(), hwnd, &a) && a.map_state == IsViewable;
}

BOOL ShowWindow(uintptr_t hwnd, int cmd)
{
    BOOL was = IsWindowVisible(hwnd);
    if (cmd == SW_HIDE) XUnmapWindow(dpy, hwnd); else XMapWindow(dpy, hwnd);
    XSync(dpy, False);
    return was;
}

BOOL GetWindowRect(uintptr_t hwnd, RECT *r)
{
    XWindowAttributes a; Window child; int x, y;
    if (!XGetWindowAttributes(display(), hwnd, &a)
        || !XTranslateCoordinates(dpy, hwnd, DefaultRootWindow(dpy), 0, 0, &x, &y, &child)) return 0;
    r->Left = x; r->Top = y; r->Right = x + a.width; r->Bottom = y + a.height;
    return 1;
}

BOOL SetWindowPos(uintptr_t hwnd, intptr_t after, int x, int y, int cx, int cy, uint32_t flags)
{
    display();
    if (!(flags & SWP_NOMOVE)) XMoveWindow(dpy, hwnd, x, y);
    if (!(flags & SWP_NOSIZE)) XResizeWindow(dpy, hwnd, cx, cy);
    if (after == -1) XRaiseWindow(dpy, hwnd);  // HWND_TOPMOST
    if (flags & SWP_SHOWWINDOW) XMapWindow(dpy, hwnd);
    XSync(dpy, False);
    return 1;
}

// Only WM_SYSCOMMAND SC_CLOSE is posted: it asks the window's program to close it.
BOOL PostMessage(uintptr_t hwnd, uint32_t msg, uintptr_t wParam, intptr_t lParam)
{
    if (msg != WM_SYSCOMMAND || wParam != SC_CLOSE) return 0;
    XEvent e = { 0 };
    e.xclient.type = ClientMessage;
    e.xclient.window = hwnd;
    e.xclient.message_type = XInternAtom(display(), "WM_PROTOCOLS", False);
    e.xclient.format = 32;
    e.xclient.data.l[0] = XInternAtom(dpy, "WM_DELETE_WINDOW", False);
    e.xclient.data.l[1] = CurrentTime;
    XSendEvent(dpy, hwnd, False, NoEventMask, &e);
    XSync(dpy, False);
    return 1;
}

// SM_DIGITIZER comes from the environment setting of that name (e.g. 0x80, touch ready).
int GetSystemMetrics(int index)
{
    const char *v = getenv("SM_DIGITIZER");
    return index == SM_DIGITIZER && v ? (int)strtol(v, NULL, 0) : 0;
}

BOOL SetProcessDPIAware(void) { return 1; }

uintptr_t GetForegroundWindow(void) { return property(DefaultRootWindow(display()), "_NET_ACTIVE_WINDOW"); }

uintptr_t MonitorFromWindow(uintptr_t hwnd, uint32_t flags) { return 1; }  // the one screen

// rcWork is the root's _NET_WORKAREA (x, y, width, height) when set, else the whole screen.
BOOL GetMonitorInfo(uintptr_t monitor, MONITORINFO *info)
{
    Window root = DefaultRootWindow(display());
    RECT screen = { 0, 0, DisplayWidth(dpy, DefaultScreen(dpy)), DisplayHeight(dpy, DefaultScreen(dpy)) };
    Atom type; int format; unsigned long n, left; unsigned char *data = NULL;
    info->rcMonitor = info->rcWork = screen;
    info->dwFlags = 1;  // MONITORINFOF_PRIMARY
    if (XGetWindowProperty(dpy, root, XInternAtom(dpy, "_NET_WORKAREA", False), 0, 4, False, AnyPropertyType,
            &type, &format, &n, &left, &data) == Success && data && n >= 4 && format == 32) {
        unsigned long *a = (unsigned long *)data;
        info->rcWork = (RECT){ a[0], a[1], a[0] + a[2], a[1] + a[3] };
    }
    if (data) XFree(data);
    return 1;
}

// X has no cloaking: every window reads as not cloaked.
HRESULT DwmGetWindowAttribute(uintptr_t hwnd, int attr, int *value, int size)
{
    *value = 0;
    return 0;
}

/* ole32: the touch keyboard host's UIHostNoLaunch class, whose ITipInvocation::Toggle shows the
 * IPTip_Main_Window window if it is hidden and hides it if it is shown. It does not launch the
 * keyboard, so it is not registered while no such window exists. */
static const GUID CLSID_UIHostNoLaunch = { 0x4ce576fa, 0x83dc, 0x4f88, { 0x95, 0x1c, 0x9d, 0x07, 0x82, 0xb4, 0xe3, 0x76 } };
static const GUID IID_IUnknown = { 0, 0, 0, { 0xc0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_ITipInvocation = { 0x37c994e7, 0x432b, 0x4834, { 0xa2, 0xf7, 0xdc, 0xe1, 0xf1, 0x3b, 0x83, 0x4b } };

typedef struct Tip { const struct TipVtbl *vtbl; int refs; } Tip;
struct TipVtbl {
    HRESULT (*QueryInterface)(Tip *, const GUID *, void **);
    uint32_t (*AddRef)(Tip *);
    uint32_t (*Release)(Tip *);
    HRESULT (*Toggle)(Tip *, uintptr_t);
};

static HRESULT tip_query(Tip *t, const GUID *iid, void **out)
{
    if (memcmp(iid, &IID_IUnknown, sizeof(GUID)) && memcmp(iid, &IID_ITipInvocation, sizeof(GUID))) {
        *out = NULL;
        return E_NOINTERFACE;
    }
    t->refs++;
    *out = t;
    return 0;
}

static uint32_t tip_add_ref(Tip *t) { return ++t->refs; }

static uint32_t tip_release(Tip *t)
{
    int refs = --t->refs;
    if (refs == 0) free(t);
    return refs;
}

static HRESULT tip_toggle(Tip *t, uintptr_t hwnd)
{
    uintptr_t w = FindWindow("IPTip_Main_Window", NULL);
    if (w) ShowWindow(w, IsWindowVisible(w) ? SW_HIDE : SW_SHOW);
    return 0;
}

static const struct TipVtbl tip_vtbl = { tip_query, tip_add_ref, tip_release, tip_toggle };

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out)
{
    *out = NULL;
    if (memcmp(clsid, &CLSID_UIHostNoLaunch, sizeof(GUID)) || !FindWindow("IPTip_Main_Window", NULL))
        return REGDB_E_CLASSNOTREG;
    Tip *t = calloc(1, sizeof(Tip));
    t->vtbl = &tip_vtbl;
    HRESULT hr = tip_query(t, iid, out);
    if (hr) free(t);
    return hr;
}
