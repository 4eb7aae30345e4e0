/*
 * Stand-in for the Windows API on X11 (Linux, Mono, Xvfb): the user32.dll, gdi32.dll and
 * dwmapi.dll functions that src/NativeMethods.cs declares, built as libwin32.so by build.sh and
 * loaded by Mono for those three names through the dllmap in win32.dll.config, which the program's
 * build on Linux takes as its application config.
 *
 * A window handle is the X window that Mono hands out as Control.Handle: for a top-level form
 * its client window, the only child of the window that the window manager sees (the "client"
 * carrying WM_STATE, or the top-level itself when no window manager runs). Every top-level X
 * window gets that treatment, so EnumWindows, WindowFromPoint + GetAncestor(GA_ROOT) and
 * GetWindow(GW_HWNDPREV) name the same handles for Mono's forms and for other programs' windows.
 *
 * Desktop composition: a DWM thumbnail is a child window of the destination placed at
 * rcDestination with an empty input shape, painted with XRender from the Composite pixmap of
 * the source's top-level window (redirected, so covered sources still give pixels). A thread on
 * its own X connection repaints the thumbnails about 25 times a second and delivers hot keys:
 * RegisterHotKey grabs the key on the root window, and a press is posted to the registering
 * form as WM_HOTKEY through Mono's own cross-thread message, a ClientMessage of type
 * _SWF_PostMessageAtom. Layered windows show their pixels as the background of a child window
 * and are shaped by the pixels' alpha, so fully transparent parts let what lies below through.
 */
#define _GNU_SOURCE
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <X11/extensions/Xcomposite.h>
#include <X11/extensions/Xrender.h>
#include <X11/extensions/shape.h>
#include <dlfcn.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define API __attribute__((visibility("default")))
typedef int BOOL;
typedef uintptr_t HWND;                 /* an X window id */
typedef struct { int left, top, right, bottom; } RECT;
typedef struct { int x, y; } POINT;

#define S_OK 0
#define E_INVALIDARG ((int)0x80070057)
#define GA_ROOT 2
#define GW_HWNDPREV 3
#define GWL_EXSTYLE (-20)
#define WS_EX_TRANSPARENT 0x20
#define WM_HOTKEY 0x0312
#define MOD_ALT 1
#define MOD_CONTROL 2
#define MOD_SHIFT 4
#define MOD_WIN 8
#define MOD_NOREPEAT 0x4000

/* ---- the connection: one lock for every use of it, X errors caught instead of fatal ---- */

static Display *dpy;
static Window root;
static pthread_mutex_t mu = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
static int xerr;                        /* last X error on our connection since lock() */
static XErrorHandler chained;           /* Mono's (or Xlib's) handler, for other connections */
enum { WM_STATE_, WM_S0, NET_NAME, UTF8, NET_STATE, HIDDEN, MAX_H, MAX_V, NET_PID, NET_ACTIVE, SWF_POST, NET_RESTACK, ABOVE, ATOMS };
static Atom atom[ATOMS];

static int on_error(Display *d, XErrorEvent *e)
{
    if (d == dpy) { xerr = e->error_code; return 0; }
    return chained ? chained(d, e) : 0;
}

static void init(void)
{
    XInitThreads();
    if (!(dpy = XOpenDisplay(NULL))) return;
    root = DefaultRootWindow(dpy);
    char s0[16];
    snprintf(s0, sizeof s0, "WM_S%d", DefaultScreen(dpy));
    char *names[ATOMS] = { "WM_STATE", s0, "_NET_WM_NAME", "UTF8_STRING", "_NET_WM_STATE",
        "_NET_WM_STATE_HIDDEN", "_NET_WM_STATE_MAXIMIZED_HORZ", "_NET_WM_STATE_MAXIMIZED_VERT",
        "_NET_WM_PID", "_NET_ACTIVE_WINDOW", "_SWF_PostMessageAtom", "_NET_RESTACK_WINDOW",
        "_NET_WM_STATE_ABOVE" };
    XInternAtoms(dpy, names, ATOMS, False, atom);
    XkbSetDetectableAutoRepeat(dpy, True, NULL);
    XSelectInput(dpy, root, SubstructureNotifyMask);
}

static void forget_on_change(void);

static int lock(void)
{
    static pthread_once_t once = PTHREAD_ONCE_INIT;
    pthread_once(&once, init);
    if (!dpy) return 0;
    pthread_mutex_lock(&mu);
    /* Mono installs its handler when its driver starts, possibly after us: chain to it. */
    XErrorHandler h = XSetErrorHandler(on_error);
    if (h != on_error) chained = h;
    forget_on_change();
    xerr = 0;
    return 1;
}

static void unlock(void) { pthread_mutex_unlock(&mu); }
static int synced(void) { XSync(dpy, False); return !xerr; }

/* ---- our own child windows (thumbnails, layers), which the window tree must not count ---- */

typedef struct Thumb {
    struct Thumb *next;
    Window dest, src, win, redirected;
    Picture pict;
    RECT rd, rs;
    int opacity, visible, client_only;
} Thumb;
typedef struct Layer { struct Layer *next; Window hwnd, win; } Layer;
static Thumb *thumbs;
static Layer *layers;

static int ours(Window w)
{
    for (Thumb *t = thumbs; t; t = t->next) if (t->win == w) return 1;
    for (Layer *l = layers; l; l = l->next) if (l->win == w) return 1;
    return 0;
}

/* ---- window tree ---- */

static Window *children(Window w, Window *parent, unsigned *n)   /* bottom to top; XFree it */
{
    Window r, p = 0, *kids = NULL;
    *n = 0;
    if (!w || !XQueryTree(dpy, w, &r, &p, &kids, n)) { *n = 0; p = 0; }
    if (parent) *parent = p;
    return kids;
}

static Window parent_of(Window w)
{
    Window p = 0; unsigned n;
    Window *kids = children(w, &p, &n);
    if (kids) XFree(kids);
    return p;
}

static Window top_of(Window w)          /* the child of the root that holds w */
{
    while (w && w != root) {
        Window p = parent_of(w);
        if (p == root) return w;
        w = p;
    }
    return 0;
}

static unsigned char *prop(Window w, Atom name, Atom *type, unsigned long *n)
{
    Atom t = None; int format; unsigned long left; unsigned char *data = NULL;
    *n = 0;
    if (XGetWindowProperty(dpy, w, name, 0, 1 << 16, False, AnyPropertyType, &t, &format, n,
            &left, &data) != Success || t == None) {
        if (data) XFree(data);
        *n = 0;
        return NULL;
    }
    if (type) *type = t;
    return data;
}

static long wm_state(Window w)          /* ICCCM WM_STATE, -1 when absent */
{
    unsigned long n; long s = -1;
    unsigned char *d = prop(w, atom[WM_STATE_], NULL, &n);
    if (d && n) s = ((long *)d)[0];
    if (d) XFree(d);
    return s;
}

static Window find_client(Window top)   /* what the window manager manages, or top itself */
{
    if (wm_state(top) >= 0 || !XGetSelectionOwner(dpy, atom[WM_S0])) return top;
    /* Breadth first: window managers keep the client a level or two below their frame. */
    Window queue[256], found = 0;
    int head = 0, tail = 0, level_end = 1, depth = 0;
    queue[tail++] = top;
    while (head < tail && !found) {
        Window w = queue[head++];
        if (wm_state(w) >= 0) found = w;
        else if (depth < 3) {
            unsigned n;
            Window *kids = children(w, NULL, &n);
            for (unsigned i = n; i-- > 0 && tail < 256;) queue[tail++] = kids[i];   /* top first */
            if (kids) XFree(kids);
        }
        if (head == level_end) { level_end = tail; depth++; }
    }
    return found ? found : top;
}

/* What is known of each top-level until the window tree changes (see forget_on_change). */
typedef struct { Window top, client, handle; } Known;
static Known known[128];
static int nknown;
static struct { Window handle, top; } tops[128];
static int ntops;

static Known about(Window top)          /* handle: the client's only child, or the client */
{
    for (int i = 0; i < nknown; i++) if (known[i].top == top) return known[i];
    Known k = { top, find_client(top), 0 };
    Window parent = 0, only = 0;
    unsigned n, count = 0;
    Window *kids = children(k.client, &parent, &n);
    for (unsigned i = 0; i < n; i++) if (!ours(kids[i])) { only = kids[i]; count++; }
    if (kids) XFree(kids);
    if (!parent) return k;              /* gone: handle 0 */
    k.handle = count == 1 ? only : k.client;
    if (nknown == 128) nknown = 0;
    return known[nknown++] = k;
}

static Window client_of(Window top) { return about(top).client; }
static Window handle_of(Window top) { return about(top).handle; }

static Window top_if_handle(HWND h)     /* h's top-level when h is a top-level handle */
{
    for (int i = 0; i < ntops; i++) if (tops[i].handle == h) return tops[i].top;
    Window t = top_of(h);
    if (!t || handle_of(t) != h) return 0;
    if (ntops == 128) ntops = 0;
    tops[ntops].handle = h; tops[ntops++].top = t;
    return t;
}

/* Our connection watches the root's children: any change but a move or restack of one of them
   makes the above be worked out again. Grabbed keys arrive here as well. */
static void hotkey_event(XKeyEvent *e);

static void forget_on_change(void)
{
    while (XPending(dpy)) {
        XEvent e;
        XNextEvent(dpy, &e);
        if (e.type == KeyPress || e.type == KeyRelease) hotkey_event(&e.xkey);
        else if (e.type != ConfigureNotify) nknown = ntops = 0;
    }
}

static Window named(HWND h)             /* the window holding h's title, class and pid */
{
    Window t = top_if_handle(h);
    return t ? client_of(t) : h;
}

static int net_state(Window w, Atom a)
{
    unsigned long n; int found = 0;
    unsigned char *d = prop(w, atom[NET_STATE], NULL, &n);
    for (unsigned long i = 0; d && i < n; i++) if ((Atom)((long *)d)[i] == a) found = 1;
    if (d) XFree(d);
    return found;
}

static int iconic(HWND h)
{
    Window t = top_if_handle(h), c = t ? client_of(t) : 0;
    return c && (wm_state(c) == IconicState || net_state(c, atom[HIDDEN]));
}

static int screen_rect(Window w, RECT *r)
{
    XWindowAttributes a; int x, y; Window child;
    if (!w || !XGetWindowAttributes(dpy, w, &a) || !XTranslateCoordinates(dpy, w, root, 0, 0, &x, &y, &child))
        return 0;
    int b = a.border_width;
    r->left = x - b; r->top = y - b; r->right = x + a.width + b; r->bottom = y + a.height + b;
    return 1;
}

/* UTF-8 (or Latin-1) to UTF-16; writes at most max-1 units, returns the full length */
static int utf16(const unsigned char *s, unsigned long n, int latin1, uint16_t *out, int max)
{
    int k = 0;
    for (unsigned long i = 0; i < n && s[i];) {
        uint32_t c = s[i++];
        if (!latin1 && c >= 0xC0) {
            int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : 1;
            c &= 0x3F >> more;
            while (more-- && i < n) c = (c << 6) | (s[i++] & 0x3F);
        }
        if (c >= 0x10000) {
            if (out && k < max - 1) out[k] = 0xD800 + ((c - 0x10000) >> 10);
            k++;
            c = 0xDC00 + (c & 0x3FF);
        }
        if (out && k < max - 1) out[k] = c;
        k++;
    }
    return k;
}

static int title(HWND h, uint16_t *out, int max)
{
    Window w = named(h); Atom type; unsigned long n; int k = 0;
    unsigned char *s = prop(w, atom[NET_NAME], &type, &n);
    if (s) k = utf16(s, n, 0, out, max);
    else if ((s = prop(w, XA_WM_NAME, &type, &n))) k = utf16(s, n, type == XA_STRING, out, max);
    if (s) XFree(s);
    return k;
}

/* ---- user32: windows ---- */

typedef BOOL (*EnumProc)(HWND, intptr_t);

API BOOL EnumWindows(EnumProc callback, intptr_t param)
{
    if (!lock()) return 0;
    unsigned n, k = 0;
    Window *kids = children(root, NULL, &n);
    HWND *list = calloc(n + 1, sizeof(HWND));
    for (unsigned i = n; i-- > 0;) {            /* top of the stacking order first */
        Window h = handle_of(kids[i]);
        if (h) list[k++] = h;
    }
    if (kids) XFree(kids);
    unlock();
    for (unsigned i = 0; i < k && callback(list[i], param); i++) {}
    free(list);
    return 1;
}

API int GetWindowText(HWND h, uint16_t *text, int max)
{
    if (max <= 0 || !lock()) return 0;
    int k = title(h, text, max);
    unlock();
    if (k > max - 1) k = max - 1;
    text[k] = 0;
    return k;
}

API int GetWindowTextLength(HWND h)
{
    if (!lock()) return 0;
    int k = title(h, NULL, 0);
    unlock();
    return k;
}

API int GetClassName(HWND h, uint16_t *text, int max)
{
    if (max <= 0 || !lock()) return 0;
    unsigned long n; int k = 0;
    unsigned char *s = prop(named(h), XA_WM_CLASS, NULL, &n);
    unsigned long first = s ? strnlen((char *)s, n) + 1 : 0;   /* instance, then class */
    if (s && first < n) k = utf16(s + first, n - first, 1, text, max);
    if (s) XFree(s);
    unlock();
    if (k > max - 1) k = max - 1;
    text[k] = 0;
    return k;
}

API uint32_t GetWindowThreadProcessId(HWND h, uint32_t *pid)
{
    uint32_t id = 0;
    if (lock()) {
        unsigned long n;
        unsigned char *d = prop(named(h), atom[NET_PID], NULL, &n);
        if (d && n) id = (uint32_t)((long *)d)[0];
        if (d) XFree(d);
        unlock();
    }
    if (pid) *pid = id;
    return id;                          /* a process's main thread has the process's id */
}

API BOOL IsWindow(HWND h)
{
    XWindowAttributes a;
    if (!h || !lock()) return 0;
    BOOL ok = XGetWindowAttributes(dpy, h, &a) != 0;
    unlock();
    return ok;
}

API BOOL IsWindowVisible(HWND h)        /* minimized windows count as visible, as on Windows */
{
    XWindowAttributes a;
    if (!h || !lock()) return 0;
    BOOL ok = XGetWindowAttributes(dpy, h, &a) && (a.map_state == IsViewable || iconic(h));
    unlock();
    return ok;
}

API BOOL IsIconic(HWND h)
{
    if (!h || !lock()) return 0;
    BOOL ok = iconic(h);
    unlock();
    return ok;
}

API BOOL IsZoomed(HWND h)
{
    if (!h || !lock()) return 0;
    Window t = top_if_handle(h), c = t ? client_of(t) : 0;
    BOOL ok = c && net_state(c, atom[MAX_H]) && net_state(c, atom[MAX_V]);
    unlock();
    return ok;
}

API BOOL GetWindowRect(HWND h, RECT *r)  /* a top-level's rectangle includes its frame */
{
    if (!h || !lock()) return 0;
    Window t = top_if_handle(h);
    BOOL ok = screen_rect(t ? t : h, r);
    unlock();
    return ok;
}

API BOOL GetClientRect(HWND h, RECT *r)
{
    XWindowAttributes a;
    if (!h || !lock()) return 0;
    XWindowAttributes pa;
    Window p = 0;
    BOOL ok = XGetWindowAttributes(dpy, h, &a) != 0;
    /* Under a window manager Mono may make a titled form's client window larger than the window
       holding it; only the part its parent shows is the client area. */
    if (ok && top_if_handle(h) && (p = parent_of(h)) && p != root && XGetWindowAttributes(dpy, p, &pa)) {
        if (a.x + a.width > pa.width) a.width = pa.width - a.x;
        if (a.y + a.height > pa.height) a.height = pa.height - a.y;
    }
    if (ok) { r->left = r->top = 0; r->right = a.width; r->bottom = a.height; }
    unlock();
    return ok;
}

API BOOL ClientToScreen(HWND h, POINT *p)
{
    int x, y; Window child;
    if (!h || !lock()) return 0;
    BOOL ok = XTranslateCoordinates(dpy, h, root, p->x, p->y, &x, &y, &child) && !xerr;
    if (ok) { p->x = x; p->y = y; }
    unlock();
    return ok;
}

/* The deepest window under the point that takes input: windows with an empty input shape
   (thumbnails, click-through windows) are passed over, as Windows passes over transparent ones. */
API HWND WindowFromPoint(POINT p)
{
    if (!lock()) return 0;
    Window w = root, child = 0; int x, y;
    while (XTranslateCoordinates(dpy, root, w, p.x, p.y, &x, &y, &child) && child) w = child;
    unlock();
    return w == root ? 0 : w;
}

API HWND GetAncestor(HWND h, unsigned flags)
{
    if (flags != GA_ROOT || !h || !lock()) return 0;
    Window t = top_of(h), r = t ? handle_of(t) : 0;
    unlock();
    return r;
}

API HWND GetWindow(HWND h, unsigned command)     /* GW_HWNDPREV: the next window above */
{
    if (command != GW_HWNDPREV || !h || !lock()) return 0;
    Window t = top_if_handle(h), w = t ? t : h, parent = 0, found = 0;
    unsigned n, i = 0;
    Window *kids = children(parent_of(w), &parent, &n);
    while (i < n && kids[i] != w) i++;
    for (i++; i < n && !found; i++) if (!ours(kids[i])) found = kids[i];
    if (kids) XFree(kids);
    if (found && t) found = handle_of(found);
    unlock();
    return found;
}

API BOOL SetWindowPos(HWND h, intptr_t after, int x, int y, int cx, int cy, unsigned flags)
{
    if (!h || !lock()) return 0;
    Window t = top_if_handle(h), w = t ? client_of(t) : h;
    if (!(flags & 3)) XMoveResizeWindow(dpy, w, x, y, cx > 0 ? cx : 1, cy > 0 ? cy : 1);
    else if (!(flags & 2)) XMoveWindow(dpy, w, x, y);          /* SWP_NOSIZE */
    else if (!(flags & 1)) XResizeWindow(dpy, w, cx > 0 ? cx : 1, cy > 0 ? cy : 1);
    if (!(flags & 4)) {                                         /* SWP_NOZORDER */
        if (after == -1 && !net_state(w, atom[ABOVE])) {       /* HWND_TOPMOST: the WM's "above" layer */
            /* Set on the window for a window manager that has yet to take it on, asked of one
               that already has it; a window manager drops the state whenever a window is hidden. */
            XChangeProperty(dpy, w, atom[NET_STATE], XA_ATOM, 32, PropModeAppend, (unsigned char *)&atom[ABOVE], 1);
            XClientMessageEvent e = { .type = ClientMessage, .window = w, .message_type = atom[NET_STATE],
                .format = 32, .data.l = { 1, (long)atom[ABOVE], 0, 2 } };
            XSendEvent(dpy, root, False, SubstructureRedirectMask | SubstructureNotifyMask, (XEvent *)&e);
        }
        if (after == 0 || after == -1) {                        /* HWND_TOP, HWND_TOPMOST */
            XRaiseWindow(dpy, w);
            /* A window manager may keep a window it did not focus under the active one; asked
               as a pager would ask, it raises it all the same. */
            XClientMessageEvent e = { .type = ClientMessage, .window = w, .message_type = atom[NET_RESTACK],
                .format = 32, .data.l = { 2, 0, Above } };
            XSendEvent(dpy, root, False, SubstructureRedirectMask | SubstructureNotifyMask, (XEvent *)&e);
        }
        else if (after == 1) XLowerWindow(dpy, w);              /* HWND_BOTTOM */
    }
    BOOL ok = synced();
    unlock();
    return ok;
}

API BOOL SetForegroundWindow(HWND h)
{
    XWindowAttributes a;
    if (!h || !lock()) return 0;
    Window t = top_of(h), c = t ? client_of(t) : 0;
    BOOL ok = c && XGetWindowAttributes(dpy, c, &a) && a.map_state == IsViewable;
    if (ok) {
        XClientMessageEvent e = { .type = ClientMessage, .window = c, .message_type = atom[NET_ACTIVE],
            .format = 32, .data.l = { 2, CurrentTime, 0 } };
        XSendEvent(dpy, root, False, SubstructureRedirectMask | SubstructureNotifyMask, (XEvent *)&e);
        XRaiseWindow(dpy, c);
        XSetInputFocus(dpy, c, RevertToParent, CurrentTime);
        ok = synced();
    }
    unlock();
    return ok;
}

API BOOL ShowWindowAsync(HWND h, int command)    /* SW_RESTORE (9) maps an iconic window again */
{
    if (command != 9 || !h || !lock()) return 0;
    Window t = top_of(h), c = t ? client_of(t) : 0;
    if (c) XMapRaised(dpy, c);
    BOOL ok = c && synced();
    unlock();
    return ok;
}

/* Extended styles live here; WS_EX_TRANSPARENT empties the input shape, so clicks fall through. */
typedef struct Style { struct Style *next; Window w; int ex; } Style;
static Style *styles;

static Style *style_of(Window w, int create)
{
    Style *s = styles;
    while (s && s->w != w) s = s->next;
    if (!s && create && (s = calloc(1, sizeof *s))) { s->w = w; s->next = styles; styles = s; }
    return s;
}

API int GetWindowLong(HWND h, int index)
{
    if (index != GWL_EXSTYLE || !lock()) return 0;
    Style *s = style_of(h, 0);
    int ex = s ? s->ex : 0;
    unlock();
    return ex;
}

API int SetWindowLong(HWND h, int index, int value)
{
    XWindowAttributes a;
    if (index != GWL_EXSTYLE || !h || !lock()) return 0;
    int old = 0;
    if (XGetWindowAttributes(dpy, h, &a)) {
        Style *s = style_of(h, 1);
        old = s->ex; s->ex = value;
        Window t = top_if_handle(h), w = t ? t : h;
        if (value & WS_EX_TRANSPARENT) XShapeCombineRectangles(dpy, w, ShapeInput, 0, 0, NULL, 0, ShapeSet, Unsorted);
        else XShapeCombineMask(dpy, w, ShapeInput, 0, 0, None, ShapeSet);
        synced();
    }
    unlock();
    return old;
}

/* No capture exclusion exists on X11, so the program falls back to hiding its overlays. */
API BOOL SetWindowDisplayAffinity(HWND h, unsigned affinity) { (void)h; (void)affinity; return 0; }

API unsigned GetDpiForWindow(HWND h) { (void)h; return 96; }

/* ---- user32: hot keys ---- */

typedef struct Hotkey { struct Hotkey *next; Window hwnd; int id; unsigned mods, vk, mask; KeyCode code; int down; } Hotkey;
static Hotkey *hotkeys;
static const unsigned ignored[4] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };  /* Caps, Num Lock */
static void start_pump(void);

static KeySym keysym_of(unsigned vk)
{
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);
    return NoSymbol;
}

API BOOL RegisterHotKey(HWND h, int id, unsigned mods, unsigned vk)
{
    KeySym sym = keysym_of(vk);
    if (!h || sym == NoSymbol || !lock()) return 0;
    unsigned mask = (mods & MOD_ALT ? Mod1Mask : 0) | (mods & MOD_CONTROL ? ControlMask : 0)
        | (mods & MOD_SHIFT ? ShiftMask : 0) | (mods & MOD_WIN ? Mod4Mask : 0);
    KeyCode code = XKeysymToKeycode(dpy, sym);
    BOOL ok = code != 0;
    for (Hotkey *k = hotkeys; k && ok; k = k->next) if (k->code == code && k->mask == mask) ok = 0;
    if (ok) {
        for (int i = 0; i < 4; i++) XGrabKey(dpy, code, mask | ignored[i], root, False, GrabModeAsync, GrabModeAsync);
        if (!(ok = synced()))           /* BadAccess: another program holds the combination */
            for (int i = 0; i < 4; i++) XUngrabKey(dpy, code, mask | ignored[i], root);
    }
    Hotkey *k = ok ? calloc(1, sizeof *k) : NULL;
    if (k) {
        *k = (Hotkey){ hotkeys, h, id, mods, vk, mask, code, 0 };
        hotkeys = k;
        start_pump();
    }
    synced();
    unlock();
    return k != NULL;
}

API BOOL UnregisterHotKey(HWND h, int id)
{
    if (!lock()) return 0;
    Hotkey **p = &hotkeys, *k;
    while ((k = *p) && !(k->hwnd == h && k->id == id)) p = &k->next;
    if (k) {
        *p = k->next;
        for (int i = 0; i < 4; i++) XUngrabKey(dpy, k->code, k->mask | ignored[i], root);
        synced();
        free(k);
    }
    unlock();
    return k != NULL;
}

static void hotkey_event(XKeyEvent *e)
{
    unsigned state = e->state & ~(LockMask | Mod2Mask);
    for (Hotkey *k = hotkeys; k; k = k->next) {
        if (k->code != e->keycode) continue;
        if (e->type == KeyRelease) { k->down = 0; continue; }    /* the modifiers may be up already */
        if (k->mask != state || (k->down && (k->mods & MOD_NOREPEAT))) continue;
        k->down = 1;
        /* Mono reads ClientMessages of this type as posted messages: hwnd, msg, wParam, lParam. */
        XClientMessageEvent m = { .type = ClientMessage, .window = k->hwnd, .message_type = atom[SWF_POST],
            .format = 32, .data.l = { (long)k->hwnd, WM_HOTKEY, k->id, (long)((k->vk << 16) | (k->mods & 0xF)) } };
        XSendEvent(dpy, k->hwnd, False, NoEventMask, (XEvent *)&m);
    }
}

/* ---- gdi32: memory DCs, DIB sections, and libgdiplus bitmaps from Bitmap.GetHbitmap ---- */

enum { OBJ_DC = 1, OBJ_DIB, OBJ_STOCK };
typedef struct Obj { struct Obj *next; int kind; struct Obj *selected; int w, h, bottom_up; uint8_t *bits; } Obj;
static Obj *objects;
static Obj stock_bitmap = { NULL, OBJ_STOCK, NULL, 1, 1, 0, NULL };
typedef struct {
    uint32_t size; int32_t width, height; uint16_t planes, bits;
    uint32_t compression, image_size; int32_t xppm, yppm; uint32_t used, important;
} BitmapInfoHeader;
typedef struct { uint8_t op, flags, constant_alpha, format; } BlendFunction;

static Obj *object(void *h)
{
    if (h == &stock_bitmap) return &stock_bitmap;
    pthread_mutex_lock(&mu);
    Obj *o = objects;
    while (o && o != h) o = o->next;
    pthread_mutex_unlock(&mu);
    return o;
}

static Obj *new_object(int kind)
{
    Obj *o = calloc(1, sizeof *o);
    if (!o) return NULL;
    o->kind = kind;
    pthread_mutex_lock(&mu);
    o->next = objects; objects = o;
    pthread_mutex_unlock(&mu);
    return o;
}

static void free_object(Obj *o)
{
    pthread_mutex_lock(&mu);
    for (Obj **p = &objects; *p; p = &(*p)->next) if (*p == o) { *p = o->next; break; }
    pthread_mutex_unlock(&mu);
    free(o->bits);
    free(o);
}

/* libgdiplus's flat API, for the GpBitmap that Mono's Bitmap.GetHbitmap returns */
static void *gdiplus(const char *name)
{
    static void *lib;
    if (!lib) lib = dlopen("libgdiplus.so.0", RTLD_LAZY);
    return lib ? dlsym(lib, name) : NULL;
}

static int gp_dispose(void *image)
{
    int (*dispose)(void *) = (int (*)(void *))gdiplus("GdipDisposeImage");
    return dispose && dispose(image) == 0;
}

API void *GetDC(HWND h) { (void)h; return new_object(OBJ_DC); }
API void *CreateCompatibleDC(void *dc) { (void)dc; return new_object(OBJ_DC); }

API int ReleaseDC(HWND h, void *dc)
{
    (void)h;
    Obj *o = object(dc);
    if (!o || o->kind != OBJ_DC) return 0;
    free_object(o);
    return 1;
}

API BOOL DeleteDC(void *dc) { return ReleaseDC(0, dc); }

API void *CreateDIBSection(void *dc, const BitmapInfoHeader *bi, unsigned usage, void **bits, void *section, unsigned offset)
{
    (void)dc; (void)usage; (void)section; (void)offset;
    if (bits) *bits = NULL;
    if (!bi || bi->bits != 32 || bi->compression != 0 || bi->width <= 0 || bi->height == 0) return NULL;
    Obj *o = new_object(OBJ_DIB);
    if (!o) return NULL;
    o->w = bi->width; o->h = abs(bi->height); o->bottom_up = bi->height > 0;
    if (!(o->bits = calloc((size_t)o->w * o->h, 4))) { free_object(o); return NULL; }
    if (bits) *bits = o->bits;
    return o;
}

API void *SelectObject(void *dc, void *gdi_object)
{
    Obj *d = object(dc), *o = object(gdi_object);
    if (!d || d->kind != OBJ_DC || !gdi_object || (o && o->kind == OBJ_DC)) return (void *)(intptr_t)-1;
    void *previous = d->selected ? (void *)d->selected : &stock_bitmap;
    d->selected = o == &stock_bitmap ? NULL : gdi_object;   /* anything unknown is a GpBitmap */
    return previous;
}

API BOOL DeleteObject(void *gdi_object)
{
    Obj *o = object(gdi_object);
    if (o == &stock_bitmap) return 1;
    if (o) {
        if (o->kind != OBJ_DIB) return 0;
        free_object(o);
        return 1;
    }
    return gdi_object && gp_dispose(gdi_object);
}

/* Copies w×h premultiplied BGRA pixels from (x, y) of what dc has selected. */
static uint8_t *selected_pixels(void *dc, int x, int y, int w, int h)
{
    Obj *d = object(dc);
    if (!d || d->kind != OBJ_DC || !d->selected || w <= 0 || h <= 0) return NULL;
    uint8_t *out = calloc((size_t)w * h, 4);
    Obj *o = object(d->selected);
    if (!out) return NULL;
    if (o && o->kind == OBJ_DIB) {
        for (int r = 0; r < h; r++) {
            int sy = y + r, cols = o->w - x < w ? o->w - x : w;
            if (sy < 0 || sy >= o->h || x < 0 || cols <= 0) continue;
            memcpy(out + (size_t)r * w * 4, o->bits + ((size_t)(o->bottom_up ? o->h - 1 - sy : sy) * o->w + x) * 4, (size_t)cols * 4);
        }
        return out;
    }
    /* A GpBitmap: LockBits as 32bppPArgb. libgdiplus's BitmapData is longer than GDI+'s. */
    int (*lock_bits)(void *, const int *, int, int, void *) = (int (*)(void *, const int *, int, int, void *))gdiplus("GdipBitmapLockBits");
    int (*unlock_bits)(void *, void *) = (int (*)(void *, void *))gdiplus("GdipBitmapUnlockBits");
    int rect[4] = { x, y, w, h };
    struct { uint32_t width, height; int32_t stride, format; uint8_t *scan0; uint8_t rest[256]; } data;
    memset(&data, 0, sizeof data);
    if (!lock_bits || !unlock_bits || lock_bits(d->selected, rect, 1, 0xE200B, &data) != 0) { free(out); return NULL; }
    for (int r = 0; r < h; r++) memcpy(out + (size_t)r * w * 4, data.scan0 + (size_t)r * data.stride, (size_t)w * 4);
    unlock_bits(d->selected, &data);
    return out;
}

/* ---- user32: layered windows ---- */

static Layer *layer_of(Window h)
{
    Layer *l = layers;
    while (l && l->hwnd != h) l = l->next;
    if (l && parent_of(l->win) != h) l->win = 0;    /* the form was destroyed and its id reused */
    if (!l && (l = calloc(1, sizeof *l))) { l->hwnd = h; l->next = layers; layers = l; }
    return l;
}

static void shape_from_alpha(Window w, int x0, int y0, const uint8_t *px, int width, int height)
{
    int cap = 1024, n = 0;
    XRectangle *rects = malloc(cap * sizeof *rects);
    for (int y = 0; y < height && rects; y++)
        for (int x = 0; x < width;) {
            while (x < width && !px[((size_t)y * width + x) * 4 + 3]) x++;
            int start = x;
            while (x < width && px[((size_t)y * width + x) * 4 + 3]) x++;
            if (x == start) continue;
            if (n == cap && !(rects = realloc(rects, (cap *= 2) * sizeof *rects))) break;
            rects[n++] = (XRectangle){ start, y, x - start, 1 };
        }
    if (rects) XShapeCombineRectangles(dpy, w, ShapeBounding, x0, y0, rects, n, ShapeSet, YXBanded);
    free(rects);
}

API BOOL UpdateLayeredWindow(HWND h, void *screen_dc, POINT *at, POINT *size, void *source_dc, POINT *from,
    int color_key, BlendFunction *blend, int flags)
{
    (void)screen_dc; (void)color_key;
    XWindowAttributes a;
    if (!h || !size || !source_dc || !(flags & 2) || !lock()) return 0;   /* ULW_ALPHA */
    int w = size->x, ht = size->y;
    uint8_t *px = XGetWindowAttributes(dpy, h, &a) ? selected_pixels(source_dc, from ? from->x : 0, from ? from->y : 0, w, ht) : NULL;
    Layer *l = px ? layer_of(h) : NULL;
    if (!l) { free(px); unlock(); return 0; }
    if (blend && blend->constant_alpha != 255)
        for (size_t i = 0; i < (size_t)w * ht * 4; i++) px[i] = px[i] * blend->constant_alpha / 255;
    Window t = top_of(h), c = t ? client_of(t) : h;
    int ox = 0, oy = 0; Window child;
    if (c != h) {
        XTranslateCoordinates(dpy, h, c, 0, 0, &ox, &oy, &child);
        if (at) XMoveResizeWindow(dpy, c, at->x - ox, at->y - oy, w + ox, ht + oy);
        XResizeWindow(dpy, h, w, ht);
    } else if (at) XMoveResizeWindow(dpy, h, at->x, at->y, w, ht);
    if (!l->win) {
        XSetWindowAttributes sa = { .border_pixel = 0, .colormap = a.colormap };
        l->win = XCreateWindow(dpy, h, 0, 0, w, ht, 0, a.depth, InputOutput, a.visual, CWBorderPixel | CWColormap, &sa);
        XShapeCombineRectangles(dpy, l->win, ShapeInput, 0, 0, NULL, 0, ShapeSet, Unsorted);
    }
    /* The pixels become the child's background, so the server itself repaints exposures. */
    Pixmap pm = XCreatePixmap(dpy, l->win, w, ht, a.depth);
    GC gc = XCreateGC(dpy, pm, 0, NULL);
    XImage *img = XCreateImage(dpy, a.visual, a.depth, ZPixmap, 0, (char *)px, w, ht, 32, w * 4);
    if (img) { img->byte_order = LSBFirst; XPutImage(dpy, pm, gc, img, 0, 0, 0, 0, w, ht); img->data = NULL; XDestroyImage(img); }
    XFreeGC(dpy, gc);
    XSetWindowBackgroundPixmap(dpy, l->win, pm);
    XFreePixmap(dpy, pm);
    XMoveResizeWindow(dpy, l->win, 0, 0, w, ht);
    XMapRaised(dpy, l->win);
    XClearWindow(dpy, l->win);
    shape_from_alpha(c, ox, oy, px, w, ht);
    free(px);
    BOOL ok = synced();
    unlock();
    return ok;
}

/* ---- dwmapi: thumbnails ---- */

static Thumb *thumb(void *h)
{
    Thumb *t = thumbs;
    while (t && t != h) t = t->next;
    return t;
}

static void redirect(Thumb *t, Window top)
{
    if (t->redirected == top) return;
    int shared = 0;
    for (Thumb *o = thumbs; o; o = o->next) if (o != t && o->redirected == top) shared = 1;
    if (!shared) XCompositeRedirectWindow(dpy, top, CompositeRedirectAutomatic);
    t->redirected = top;
}

static void unredirect(Thumb *t)
{
    for (Thumb *o = thumbs; o; o = o->next) if (o != t && o->redirected == t->redirected) return;
    if (t->redirected) XCompositeUnredirectWindow(dpy, t->redirected, CompositeRedirectAutomatic);
}

static void draw(Thumb *t)
{
    XWindowAttributes ta, sa;
    Window top = top_of(t->src), child;
    if (!t->visible || !t->win || !t->pict) return;
    if (!top) { XUnmapWindow(dpy, t->win); return; }            /* the source is gone */
    redirect(t, top);
    if (!XGetWindowAttributes(dpy, top, &ta) || ta.map_state != IsViewable || !XGetWindowAttributes(dpy, t->src, &sa)) return;
    int ox = ta.border_width, oy = ta.border_width, x, y;     /* the pixmap includes the border */
    RECT s = t->rs;
    if (t->client_only && XTranslateCoordinates(dpy, t->src, top, 0, 0, &x, &y, &child)) { ox += x; oy += y; }
    if (s.right <= s.left || s.bottom <= s.top)
        s = t->client_only ? (RECT){ 0, 0, sa.width, sa.height } : (RECT){ 0, 0, ta.width, ta.height };
    int dw = t->rd.right - t->rd.left, dh = t->rd.bottom - t->rd.top;
    xerr = 0;
    Pixmap pm = XCompositeNameWindowPixmap(dpy, top);
    XRenderPictFormat *format = XRenderFindVisualFormat(dpy, ta.visual);
    Picture src = format ? XRenderCreatePicture(dpy, pm, format, 0, NULL) : None, mask = None;
    if (src) {
        int sw = s.right - s.left, sh = s.bottom - s.top, sx = ox + s.left, sy = oy + s.top;
        if (sw != dw || sh != dh) {
            XTransform m = { { { XDoubleToFixed((double)sw / dw), 0, XDoubleToFixed(sx) },
                               { 0, XDoubleToFixed((double)sh / dh), XDoubleToFixed(sy) },
                               { 0, 0, XDoubleToFixed(1) } } };
            XRenderSetPictureTransform(dpy, src, &m);
            XRenderSetPictureFilter(dpy, src, FilterBilinear, NULL, 0);
            sx = sy = 0;
        }
        if (t->opacity < 255) {
            XRenderColor c = { 0, 0, 0, (unsigned short)(t->opacity * 257) };
            mask = XRenderCreateSolidFill(dpy, &c);
        }
        XRenderComposite(dpy, PictOpSrc, src, mask, t->pict, sx, sy, 0, 0, 0, 0, dw, dh);
        if (mask) XRenderFreePicture(dpy, mask);
        XRenderFreePicture(dpy, src);
    }
    XFreePixmap(dpy, pm);
}

static void draw_all(void)
{
    for (Thumb *t = thumbs; t; t = t->next) draw(t);
}

static void place(Thumb *t)     /* the child window at rcDestination, shown while visible */
{
    XWindowAttributes a;
    int w = t->rd.right - t->rd.left, h = t->rd.bottom - t->rd.top;
    if (t->win && parent_of(t->win) != t->dest) { t->win = 0; t->pict = 0; }
    if (!t->visible || w <= 0 || h <= 0) {
        if (t->win) XUnmapWindow(dpy, t->win);
        return;
    }
    if (!t->win) {
        if (!XGetWindowAttributes(dpy, t->dest, &a)) return;
        XSetWindowAttributes sa = { .background_pixmap = None, .border_pixel = 0, .colormap = a.colormap };
        t->win = XCreateWindow(dpy, t->dest, t->rd.left, t->rd.top, w, h, 0, a.depth, InputOutput, a.visual,
            CWBackPixmap | CWBorderPixel | CWColormap, &sa);
        XShapeCombineRectangles(dpy, t->win, ShapeInput, 0, 0, NULL, 0, ShapeSet, Unsorted);
        XRenderPictFormat *format = XRenderFindVisualFormat(dpy, a.visual);
        t->pict = format ? XRenderCreatePicture(dpy, t->win, format, 0, NULL) : None;
    }
    XMoveResizeWindow(dpy, t->win, t->rd.left, t->rd.top, w, h);
    XMapRaised(dpy, t->win);            /* above the form's own child controls, as DWM draws */
    draw(t);
}

API int DwmRegisterThumbnail(HWND dest, HWND src, void **out)
{
    XWindowAttributes a;
    int ok_dest, ok_src;
    if (out) *out = NULL;
    if (!out || !dest || !src || !lock()) return E_INVALIDARG;
    ok_dest = XGetWindowAttributes(dpy, dest, &a); ok_src = XGetWindowAttributes(dpy, src, &a);
    Thumb *t = ok_dest && ok_src ? calloc(1, sizeof *t) : NULL;
    if (t) {
        t->dest = dest; t->src = src; t->opacity = 255; t->visible = 1;
        t->next = thumbs; thumbs = t;
        if (top_of(src)) redirect(t, top_of(src));
        synced();
        start_pump();
    }
    unlock();
    *out = t;
    return t ? S_OK : E_INVALIDARG;
}

API int DwmUnregisterThumbnail(void *h)
{
    if (!lock()) return E_INVALIDARG;
    Thumb *t = thumb(h);
    if (t) {
        unredirect(t);
        if (t->pict) XRenderFreePicture(dpy, t->pict);
        if (t->win) XDestroyWindow(dpy, t->win);
        synced();
        for (Thumb **p = &thumbs; *p; p = &(*p)->next) if (*p == t) { *p = t->next; break; }
        free(t);
    }
    unlock();
    return t ? S_OK : E_INVALIDARG;
}

typedef struct {
    uint32_t flags; RECT destination, source; uint8_t opacity; BOOL visible, client_only;
} ThumbnailProperties;

API int DwmUpdateThumbnailProperties(void *h, const ThumbnailProperties *p)
{
    if (!p || !lock()) return E_INVALIDARG;
    Thumb *t = thumb(h);
    if (t) {
        if (p->flags & 0x1) t->rd = p->destination;
        if (p->flags & 0x2) t->rs = p->source;
        if (p->flags & 0x4) t->opacity = p->opacity;
        if (p->flags & 0x8) t->visible = p->visible != 0;
        if (p->flags & 0x10) t->client_only = p->client_only != 0;
        place(t);
        synced();
    }
    unlock();
    return t ? S_OK : E_INVALIDARG;
}

API int DwmQueryThumbnailSourceSize(void *h, POINT *size)   /* the source's window size */
{
    XWindowAttributes a;
    if (!size || !lock()) return E_INVALIDARG;
    Thumb *t = thumb(h);
    Window top = t ? top_of(t->src) : 0;
    int ok = top && XGetWindowAttributes(dpy, top, &a);
    if (ok) { size->x = a.width; size->y = a.height; }
    unlock();
    return ok ? S_OK : E_INVALIDARG;
}

API int DwmIsCompositionEnabled(BOOL *enabled)
{
    int event, error;
    if (!enabled) return E_INVALIDARG;
    *enabled = lock() && XCompositeQueryExtension(dpy, &event, &error);
    if (dpy) unlock();
    return S_OK;
}

API int DwmFlush(void)          /* one composition pass, finished when this returns */
{
    if (!lock()) return S_OK;
    draw_all();
    XSync(dpy, False);
    unlock();
    return S_OK;
}

API int DwmGetWindowAttribute(HWND h, int attribute, void *value, int size)
{
    (void)h;
    if (attribute != 14 || !value || size != 4) return E_INVALIDARG;   /* DWMWA_CLOAKED */
    *(int *)value = 0;
    return S_OK;
}

/* ---- the thread that keeps thumbnails fresh and turns grabbed keys into WM_HOTKEY ---- */

static void *pump(void *unused)
{
    (void)unused;
    for (;;) {
        struct pollfd fd = { ConnectionNumber(dpy), POLLIN, 0 };
        poll(&fd, 1, 40);
        lock();                         /* takes in grabbed keys and tree changes */
        draw_all();
        XFlush(dpy);
        unlock();
    }
    return NULL;
}

static void start_pump(void)    /* called with the lock held */
{
    static int started;
    pthread_t thread;
    if (started) return;
    started = pthread_create(&thread, NULL, pump, NULL) == 0;
    if (started) pthread_detach(thread);
}
