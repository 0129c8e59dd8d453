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

/* No COM running object table exists on Linux. */
HRESULT GetRunningObjectTable(UINT reserved, void **rot)
{
    (void)reserved;
    if (rot) *rot = NULL;
    return E_NOTIMPL;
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
