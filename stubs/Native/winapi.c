/* Stand-in for the Windows API functions the code calls through [DllImport] (user32, shcore,
 * oleacc, shlwapi, ole32), for Mono on Linux. Each function does its work the way Linux can:
 * windows and the pointer through X11 (the DISPLAY), DPI 96, natural string compare on UTF-16.
 * With no display the functions fail the way the Windows ones do (FALSE / 0 / NULL).
 * Mono maps the dll names to this library through dllmap.config (see Native.targets). */
#include <X11/Xlib.h>
#include <locale.h>
#include <pthread.h>
#include <stdint.h>
#include <string.h>
#include <wctype.h>

typedef int BOOL;
typedef unsigned int UINT;
typedef int32_t HRESULT;
typedef void *HWND;
typedef void *HMONITOR;
typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t left, top, right, bottom; } RECT;

#define S_OK ((HRESULT)0)
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_FAIL ((HRESULT)0x80004005)
#define E_INVALIDARG ((HRESULT)0x80070057)

/* ---- X11 connection: one per process, used under a lock. ---- */

static pthread_mutex_t x_lock = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static XErrorHandler prev_handler;

/* A handle that is no window (or a Mono hwnd that is no XID) raises BadWindow; the request then
 * simply fails. Errors of other connections (Mono's own) go to the handler that was there. */
static int on_x_error(Display *d, XErrorEvent *e)
{
    if (d == dpy)
        return 0;
    return prev_handler ? prev_handler(d, e) : 0;
}

static Display *x_begin(void)
{
    pthread_mutex_lock(&x_lock);
    if (!dpy)
        dpy = XOpenDisplay(NULL);
    if (!dpy) {
        pthread_mutex_unlock(&x_lock);
        return NULL;
    }
    prev_handler = XSetErrorHandler(on_x_error);
    return dpy;
}

static void x_end(void)
{
    XSync(dpy, False);
    XSetErrorHandler(prev_handler);
    pthread_mutex_unlock(&x_lock);
}

/* Size and root of a window; 0 when the handle is no window. */
static int x_geometry(HWND hwnd, Window *root, int *width, int *height, int *border)
{
    Window r;
    int x, y;
    unsigned int w, h, bw, depth;
    if (!hwnd || !XGetGeometry(dpy, (Window)(uintptr_t)hwnd, &r, &x, &y, &w, &h, &bw, &depth))
        return 0;
    if (root) *root = r;
    if (width) *width = (int)w;
    if (height) *height = (int)h;
    if (border) *border = (int)bw;
    return 1;
}

/* ---- user32 ---- */

BOOL GetCursorPos(POINT *point)
{
    Window root, child;
    int rx, ry, wx, wy;
    unsigned int mask;
    BOOL ok = 0;
    if (!point || !x_begin())
        return 0;
    if (XQueryPointer(dpy, DefaultRootWindow(dpy), &root, &child, &rx, &ry, &wx, &wy, &mask)) {
        point->x = rx;
        point->y = ry;
        ok = 1;
    }
    x_end();
    return ok;
}

/* The deepest mapped window under the screen point (the root window when there is none). */
HWND WindowFromPoint(POINT point)
{
    Window root, w, child;
    int cx, cy;
    if (!x_begin())
        return NULL;
    root = w = DefaultRootWindow(dpy);
    while (XTranslateCoordinates(dpy, root, w, point.x, point.y, &cx, &cy, &child) && child != None)
        w = child;
    x_end();
    return (HWND)(uintptr_t)w;
}

/* The point is in the parent's client coordinates. NULL when it lies outside the parent, the
 * parent itself when no child window is under it. */
HWND RealChildWindowFromPoint(HWND parent, POINT point)
{
    Window child;
    int w, h, cx, cy;
    HWND result = NULL;
    if (!x_begin())
        return NULL;
    if (x_geometry(parent, NULL, &w, &h, NULL) && point.x >= 0 && point.y >= 0 && point.x < w && point.y < h
        && XTranslateCoordinates(dpy, (Window)(uintptr_t)parent, (Window)(uintptr_t)parent,
                                 point.x, point.y, &cx, &cy, &child))
        result = child != None ? (HWND)(uintptr_t)child : parent;
    x_end();
    return result;
}

/* Screen rectangle of the window, border included (the window manager's frame is not). */
BOOL GetWindowRect(HWND hwnd, RECT *rect)
{
    Window root, child;
    int w, h, bw, sx, sy;
    BOOL ok = 0;
    if (!rect || !x_begin())
        return 0;
    if (x_geometry(hwnd, &root, &w, &h, &bw)
        && XTranslateCoordinates(dpy, (Window)(uintptr_t)hwnd, root, 0, 0, &sx, &sy, &child)) {
        rect->left = sx - bw;
        rect->top = sy - bw;
        rect->right = sx + w + bw;
        rect->bottom = sy + h + bw;
        ok = 1;
    }
    x_end();
    return ok;
}

BOOL GetClientRect(HWND hwnd, RECT *rect)
{
    int w, h;
    BOOL ok = 0;
    if (!rect || !x_begin())
        return 0;
    if (x_geometry(hwnd, NULL, &w, &h, NULL)) {
        rect->left = rect->top = 0;
        rect->right = w;
        rect->bottom = h;
        ok = 1;
    }
    x_end();
    return ok;
}

BOOL ScreenToClient(HWND hwnd, POINT *point)
{
    Window root, child;
    int cx, cy;
    BOOL ok = 0;
    if (!point || !x_begin())
        return 0;
    if (x_geometry(hwnd, &root, NULL, NULL, NULL)
        && XTranslateCoordinates(dpy, root, (Window)(uintptr_t)hwnd, point->x, point->y, &cx, &cy, &child)) {
        point->x = cx;
        point->y = cy;
        ok = 1;
    }
    x_end();
    return ok;
}

BOOL IsWindow(HWND hwnd)
{
    BOOL ok;
    if (!hwnd || !x_begin())
        return 0;
    ok = x_geometry(hwnd, NULL, NULL, NULL, NULL);
    x_end();
    return ok;
}

/* The high bit is set while the key is down. Only keys that X11's pointer state carries map:
 * the mouse buttons and the Shift/Ctrl/Alt modifiers; any other key reads as up. */
short GetAsyncKeyState(int vKey)
{
    Window root, child;
    int rx, ry, wx, wy;
    unsigned int mask = 0, want;
    switch (vKey) {
    case 0x01: want = Button1Mask; break; /* VK_LBUTTON */
    case 0x02: want = Button3Mask; break; /* VK_RBUTTON */
    case 0x04: want = Button2Mask; break; /* VK_MBUTTON */
    case 0x10: want = ShiftMask; break;   /* VK_SHIFT */
    case 0x11: want = ControlMask; break; /* VK_CONTROL */
    case 0x12: want = Mod1Mask; break;    /* VK_MENU */
    default: return 0;
    }
    if (!x_begin())
        return 0;
    XQueryPointer(dpy, DefaultRootWindow(dpy), &root, &child, &rx, &ry, &wx, &wy, &mask);
    x_end();
    return (mask & want) ? (short)0x8000 : 0;
}

/* DPI: X11 windows are not scaled, every window, monitor and the system answer 96. */

UINT GetDpiForWindow(HWND hwnd)
{
    return IsWindow(hwnd) ? 96 : 0;
}

UINT GetDpiForSystem(void)
{
    return 96;
}

/* DPI awareness contexts are the pseudo handles -1 (unaware) .. -5 (unaware, GDI scaled); each
 * thread keeps its own, starting unaware like a process without a manifest. */
static __thread intptr_t thread_dpi_context = -1;

static int valid_dpi_context(intptr_t ctx)
{
    return ctx <= -1 && ctx >= -5;
}

void *GetThreadDpiAwarenessContext(void)
{
    return (void *)thread_dpi_context;
}

/* Returns the previous context, or NULL for an invalid one. */
void *SetThreadDpiAwarenessContext(void *ctx)
{
    intptr_t previous = thread_dpi_context;
    if (!valid_dpi_context((intptr_t)ctx))
        return NULL;
    thread_dpi_context = (intptr_t)ctx;
    return (void *)previous;
}

BOOL AreDpiAwarenessContextsEqual(void *a, void *b)
{
    return valid_dpi_context((intptr_t)a) && a == b;
}

/* A monitor is an X screen; its handle is the screen number + 1. flags: 0 = default to NULL,
 * 1 = default to primary, 2 = default to nearest (the point's screen is the only candidate). */
HMONITOR MonitorFromPoint(POINT point, unsigned int flags)
{
    int screen, inside;
    if (!x_begin())
        return NULL;
    screen = DefaultScreen(dpy);
    inside = point.x >= 0 && point.y >= 0
             && point.x < DisplayWidth(dpy, screen) && point.y < DisplayHeight(dpy, screen);
    x_end();
    if (!inside && flags == 0)
        return NULL;
    return (HMONITOR)(intptr_t)(screen + 1);
}

/* ---- shcore ---- */

HRESULT GetDpiForMonitor(HMONITOR monitor, int dpiType, UINT *dpiX, UINT *dpiY)
{
    int screens;
    if (!dpiX || !dpiY || dpiType < 0 || dpiType > 2 || !x_begin())
        return E_INVALIDARG;
    screens = ScreenCount(dpy);
    x_end();
    if ((intptr_t)monitor < 1 || (intptr_t)monitor > screens)
        return E_INVALIDARG;
    *dpiX = *dpiY = 96;
    return S_OK;
}

/* ---- oleacc ---- */

/* There is no accessibility tree here: the object is NULL, the child VARIANT is VT_EMPTY. */
HRESULT AccessibleObjectFromPoint(POINT point, void **acc, void *child)
{
    (void)point;
    if (acc) *acc = NULL;
    if (child) memset(child, 0, 8 + 2 * sizeof(void *)); /* sizeof(VARIANT) */
    return E_FAIL;
}

/* ---- ole32 ---- */

/* The running object table: no host instance registers in it on Linux, so it is empty. One
 * static table object (IRunningObjectTable) whose EnumRunning gives an enumerator (IEnumMoniker)
 * that has nothing; both ignore reference counting, being static. */
typedef struct { void **vtbl; } ComObject;
static HRESULT com_query(ComObject *self, const void *iid, void **out) { (void)iid; *out = self; return S_OK; }
static UINT com_ref(ComObject *self) { (void)self; return 1; }
static HRESULT com_notimpl(void) { return E_NOTIMPL; }
static HRESULT enum_next(ComObject *self, UINT count, void **items, UINT *fetched)
{
    (void)self; (void)count; (void)items;
    if (fetched) *fetched = 0;
    return 1; /* S_FALSE: no more monikers */
}
static HRESULT enum_reset(ComObject *self) { (void)self; return S_OK; }
/* IUnknown, Next, Skip, Reset, Clone */
static void *enum_vtbl[] = { com_query, com_ref, com_ref, enum_next, com_notimpl, enum_reset, com_notimpl };
static ComObject empty_enum = { enum_vtbl };
static HRESULT rot_enum_running(ComObject *self, void **out) { (void)self; *out = &empty_enum; return S_OK; }
/* IUnknown, Register, Revoke, IsRunning, GetObject, NoteChangeTime, GetTimeOfLastChange, EnumRunning */
static void *rot_vtbl[] = { com_query, com_ref, com_ref, com_notimpl, com_notimpl, com_notimpl, com_notimpl,
                            com_notimpl, com_notimpl, rot_enum_running };
static ComObject empty_rot = { rot_vtbl };

HRESULT GetRunningObjectTable(UINT reserved, void **rot)
{
    (void)reserved;
    if (!rot) return E_INVALIDARG;
    *rot = &empty_rot;
    return S_OK;
}

/* ---- shlwapi ---- */

static locale_t utf8_locale;
static pthread_once_t utf8_once = PTHREAD_ONCE_INIT;

static void open_utf8_locale(void)
{
    utf8_locale = newlocale(LC_CTYPE_MASK, "C.UTF-8", (locale_t)0);
}

static int is_digit(uint16_t c)
{
    return c >= '0' && c <= '9';
}

/* Order of character classes: punctuation and spaces, then digits, then letters. */
static int char_class(uint16_t c)
{
    if (is_digit(c)) return 1;
    if (c >= 0xD800 && c <= 0xDFFF) return 2;
    if (utf8_locale ? iswalpha_l(c, utf8_locale) : ((c | 0x20) >= 'a' && (c | 0x20) <= 'z')) return 2;
    return 0;
}

static unsigned int fold_case(uint16_t c)
{
    if (c >= 0xD800 && c <= 0xDFFF) return c;
    if (utf8_locale) return (unsigned int)towlower_l(c, utf8_locale);
    return (c >= 'A' && c <= 'Z') ? c + 0x20u : c;
}

/* Natural compare: digit runs compare as numbers, other characters without regard to case.
 * Returns -1, 0 or 1; NULL sorts before any string. */
int StrCmpLogicalW(const uint16_t *a, const uint16_t *b)
{
    if (!a || !b)
        return a == b ? 0 : (a ? 1 : -1);
    pthread_once(&utf8_once, open_utf8_locale);
    while (*a && *b) {
        if (is_digit(*a) && is_digit(*b)) {
            size_t na = 0, nb = 0, i;
            while (*a == '0') a++;
            while (*b == '0') b++;
            while (is_digit(a[na])) na++;
            while (is_digit(b[nb])) nb++;
            if (na != nb)
                return na < nb ? -1 : 1;
            for (i = 0; i < na; i++)
                if (a[i] != b[i])
                    return a[i] < b[i] ? -1 : 1;
            a += na;
            b += nb;
            continue;
        }
        int ka = char_class(*a), kb = char_class(*b);
        if (ka != kb)
            return ka < kb ? -1 : 1;
        unsigned int ca = fold_case(*a), cb = fold_case(*b);
        if (ca != cb)
            return ca < cb ? -1 : 1;
        a++;
        b++;
    }
    return *a ? 1 : (*b ? -1 : 0);
}

/* ---- user32: windows of a process, focus, pointer and keys (007 Library's Sys) ---- */

#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/keysym.h>
#define BOOL XMD_BOOL /* Xmd.h has its own BOOL */
#include <X11/Xlibint.h>
#include <X11/extensions/XResproto.h>
#undef BOOL

typedef BOOL (*WNDENUMPROC)(HWND, intptr_t);

/* The top-level windows (children of the root), in stacking order. */
BOOL EnumWindows(WNDENUMPROC proc, intptr_t lParam)
{
    Window root, parent, *children = NULL;
    unsigned int n = 0, i;
    if (!proc || !x_begin())
        return 0;
    XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &children, &n);
    x_end();
    for (i = 0; i < n; i++)
        if (!proc((HWND)(uintptr_t)children[i], lParam))
            break;
    if (children)
        XFree(children);
    return 1;
}

/* The process id of the client that created the window, asked from the X-Resource extension
 * (request QueryClientIds with the local client PID mask). Called inside x_begin. */
static UINT x_client_pid(Window w)
{
    int major, event, error;
    UINT pid = 0;
    xXResQueryClientIdsReq *req;
    xXResQueryClientIdsReply rep;
    xXResClientIdSpec spec;
    if (!XQueryExtension(dpy, "X-Resource", &major, &event, &error))
        return 0;
    LockDisplay(dpy);
    GetReq(XResQueryClientIds, req);
    req->reqType = major;
    req->XResReqType = X_XResQueryClientIds;
    req->length += sz_xXResClientIdSpec >> 2;
    req->numSpecs = 1;
    spec.client = (CARD32)w;
    spec.mask = X_XResLocalClientPIDMask;
    Data(dpy, (char *)&spec, sz_xXResClientIdSpec);
    if (_XReply(dpy, (xReply *)&rep, 0, xFalse)) {
        size_t size = (size_t)rep.length * 4;
        unsigned char *buf = size ? Xmalloc(size) : NULL;
        if (buf) {
            _XRead(dpy, (char *)buf, (long)size);
            if (rep.numIds >= 1 && size >= sizeof(xXResClientIdValue) + 4
                && ((xXResClientIdValue *)buf)->length >= 1)
                pid = *(CARD32 *)(buf + sizeof(xXResClientIdValue));
            Xfree(buf);
        }
    }
    UnlockDisplay(dpy);
    SyncHandle();
    return pid;
}

/* The process id from _NET_WM_PID, else from the X server (X-Resource); the thread id returned
 * is the same number. */
UINT GetWindowThreadProcessId(HWND hwnd, UINT *processId)
{
    Atom type;
    int format;
    unsigned long count, after;
    unsigned char *data = NULL;
    UINT pid = 0;
    if (processId)
        *processId = 0;
    if (!hwnd || !x_begin())
        return 0;
    if (XGetWindowProperty(dpy, (Window)(uintptr_t)hwnd, XInternAtom(dpy, "_NET_WM_PID", False), 0, 1, False,
                           XA_CARDINAL, &type, &format, &count, &after, &data) == Success && data && count == 1)
        pid = (UINT)*(unsigned long *)data;
    if (data)
        XFree(data);
    if (!pid)
        pid = x_client_pid((Window)(uintptr_t)hwnd);
    x_end();
    if (processId)
        *processId = pid;
    return pid;
}

/* The title (_NET_WM_NAME, else WM_NAME) as UTF-16, cut to count - 1 characters. */
int GetWindowTextW(HWND hwnd, uint16_t *text, int count)
{
    Atom type;
    int format, n = 0;
    unsigned long len = 0, after;
    unsigned char *data = NULL, *p;
    char *name = NULL;
    if (!text || count <= 0)
        return 0;
    text[0] = 0;
    if (!hwnd || !x_begin())
        return 0;
    if (XGetWindowProperty(dpy, (Window)(uintptr_t)hwnd, XInternAtom(dpy, "_NET_WM_NAME", False), 0, 4096, False,
                           XInternAtom(dpy, "UTF8_STRING", False), &type, &format, &len, &after, &data) != Success || !data) {
        data = NULL;
        if (XFetchName(dpy, (Window)(uintptr_t)hwnd, &name) && name)
            len = strlen(name);
        p = (unsigned char *)name;
    } else
        p = data;
    /* UTF-8 to UTF-16 (the code points of the basic plane) */
    while (p && len > 0 && *p && n < count - 1) {
        unsigned int c = *p++;
        len--;
        if (c >= 0xE0 && len >= 2) { c = ((c & 0x0F) << 12) | ((p[0] & 0x3F) << 6) | (p[1] & 0x3F); p += 2; len -= 2; }
        else if (c >= 0xC0 && len >= 1) { c = ((c & 0x1F) << 6) | (p[0] & 0x3F); p++; len--; }
        text[n++] = (uint16_t)c;
    }
    text[n] = 0;
    if (data)
        XFree(data);
    if (name)
        XFree(name);
    x_end();
    return n;
}

BOOL SetForegroundWindow(HWND hwnd)
{
    if (!hwnd || !x_begin())
        return 0;
    XRaiseWindow(dpy, (Window)(uintptr_t)hwnd);
    XSetInputFocus(dpy, (Window)(uintptr_t)hwnd, RevertToParent, CurrentTime);
    x_end();
    return 1;
}

/* The top-level window (child of the root) that holds the keyboard focus. */
HWND GetForegroundWindow(void)
{
    Window focus, root, parent, *children;
    unsigned int n;
    int revert;
    if (!x_begin())
        return NULL;
    XGetInputFocus(dpy, &focus, &revert);
    while (focus != None && focus != PointerRoot && XQueryTree(dpy, focus, &root, &parent, &children, &n)) {
        if (children)
            XFree(children);
        if (parent == root)
            break;
        focus = parent;
    }
    x_end();
    return focus == None || focus == PointerRoot ? NULL : (HWND)(uintptr_t)focus;
}

BOOL SetCursorPos(int x, int y)
{
    if (!x_begin())
        return 0;
    XWarpPointer(dpy, None, DefaultRootWindow(dpy), 0, 0, 0, 0, x, y);
    x_end();
    return 1;
}

static unsigned int key_state; /* ControlMask while VK_CONTROL is down */

static void send_key(Window w, unsigned char vk, int down)
{
    XKeyEvent ev;
    KeySym sym = vk == 0x11 ? XK_Control_L : (vk >= 'A' && vk <= 'Z') ? (KeySym)(vk + 32) : (KeySym)vk;
    if (vk == 0x11)
        key_state = down ? ControlMask : 0;
    memset(&ev, 0, sizeof ev);
    ev.type = down ? KeyPress : KeyRelease;
    ev.display = dpy;
    ev.window = w;
    ev.root = DefaultRootWindow(dpy);
    ev.same_screen = True;
    ev.state = vk == 0x11 ? 0 : key_state;
    ev.keycode = XKeysymToKeycode(dpy, sym);
    XSendEvent(dpy, w, True, down ? KeyPressMask : KeyReleaseMask, (XEvent *)&ev);
}

/* A key sent to the window that has the focus (flags 2: key up). */
void keybd_event(unsigned char vk, unsigned char scan, UINT flags, uintptr_t extra)
{
    Window focus;
    int revert;
    if (!x_begin())
        return;
    XGetInputFocus(dpy, &focus, &revert);
    if (focus != None && focus != PointerRoot)
        send_key(focus, vk, !(flags & 2));
    x_end();
}

/* Only WM_KEYDOWN / WM_KEYUP (wParam: the virtual key) reach the window, as key events. */
BOOL PostMessageW(HWND hwnd, UINT msg, uintptr_t wParam, intptr_t lParam)
{
    if (!hwnd || (msg != 0x100 && msg != 0x101) || !x_begin())
        return 0;
    send_key((Window)(uintptr_t)hwnd, (unsigned char)wParam, msg == 0x100);
    x_end();
    return 1;
}
