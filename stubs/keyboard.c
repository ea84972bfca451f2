/*
 * Stand-in for the Windows keyboard programs that ShowKeyboard starts: osk.exe and TabTip.exe,
 * the same program under either name. It opens one top-level window of 600x200 whose WM_CLASS
 * is OSKMainClass as osk.exe, IPTip_Main_Window as TabTip.exe, and else the name it runs under.
 * osk.exe shows its window at start and quits when it is closed. TabTip.exe, the touch keyboard
 * host, starts with its window hidden until it is toggled, and hides it when it is closed.
 */
#include <string.h>
#include <unistd.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>

int main(int argc, char **argv)
{
    char *name = strrchr(argv[0], '/') ? strrchr(argv[0], '/') + 1 : argv[0];
    int tabtip = !strcmp(name, "TabTip.exe");
    char *cls = tabtip ? "IPTip_Main_Window" : !strcmp(name, "osk.exe") ? "OSKMainClass" : name;
    Display *dpy = XOpenDisplay(NULL);
    if (!dpy) return 1;
    Window w = XCreateSimpleWindow(dpy, DefaultRootWindow(dpy), 0, 0, 600, 200, 0, 0, 0xc0c0c0);
    XClassHint hint = { name, cls };
    XSetClassHint(dpy, w, &hint);
    XStoreName(dpy, w, name);
    long pid = getpid();
    XChangeProperty(dpy, w, XInternAtom(dpy, "_NET_WM_PID", False), XA_CARDINAL, 32, PropModeReplace,
        (unsigned char *)&pid, 1);
    Atom close = XInternAtom(dpy, "WM_DELETE_WINDOW", False);
    XSetWMProtocols(dpy, w, &close, 1);
    if (!tabtip) XMapWindow(dpy, w);
    XFlush(dpy);
    for (;;) {
        XEvent e;
        XNextEvent(dpy, &e);
        if (e.type != ClientMessage || (Atom)e.xclient.data.l[0] != close) continue;
        if (!tabtip) return 0;
        XUnmapWindow(dpy, w);
        XFlush(dpy);
    }
}
