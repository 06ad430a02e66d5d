/*
 * Stand-in for the Windows desktop (user32, gdi32 and shell32) over the X display that Xvfb
 * gives: the entry points that SelvoTia's capture and the launcher's preview reach. An HWND is
 * an X window's id; an HBITMAP is a libgdiplus bitmap, which is what Mono's Bitmap.FromHbitmap
 * takes. What else Mono asks of gdi32 is found in libgdiplus, which this library links.
 * stubs/env.sh builds it and maps user32, gdi32 and shell32 to it in a copy of Mono's config.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>

typedef struct { int left, top, right, bottom; } RECT;
typedef int (*WNDENUMPROC)(Window hwnd, void *lparam);
/* a device context: the window it draws from, or the bitmap selected into it. */
typedef struct { Window window; void *bitmap; } DC;

/* libgdiplus */
typedef struct { int X, Y, Width, Height; } GpRect;
typedef struct { unsigned int Width, Height; int Stride, PixelFormat; void *Scan0; uintptr_t Reserved; } BitmapData;
int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, void *scan0, void **bitmap);
int GdipBitmapLockBits(void *bitmap, const GpRect *rect, unsigned int flags, int format, BitmapData *data);
int GdipBitmapUnlockBits(void *bitmap, BitmapData *data);
int GdipDisposeImage(void *image);
int GdipCreateRegionRectI(const GpRect *rect, void **region);
int GdipDeleteRegion(void *region);
#define PixelFormat32bppARGB 0x26200A
#define ImageLockModeWrite 2

static Display *dpy;
static int failed;
/* the regions CreateRectRgn made, so that DeleteObject tells them from bitmaps. */
typedef struct Rgn { void *region; struct Rgn *next; } Rgn;
static Rgn *regions;

/* GDI draws at once, but Xlib holds requests until its display is flushed: every display opened
   after this library loads is made synchronous (Xlib's _Xdebug), so that what a program draws into
   another's window without flushing (the launcher's preview) is seen. */
extern int _Xdebug;
__attribute__((constructor)) static void draw_at_once(void)
{
    _Xdebug = 1;
}

static Display *display(void)
{
    if (!dpy)
        dpy = XOpenDisplay(NULL);
    return dpy;
}

/* X errors of a window that is gone are caught here, not by the program's own handler. */
static int catch_error(Display *d, XErrorEvent *e)
{
    failed = 1;
    return 0;
}

static XErrorHandler guard(void)
{
    XSync(display(), False);
    failed = 0;
    return XSetErrorHandler(catch_error);
}

static int unguard(XErrorHandler old)
{
    XSync(dpy, False);
    XSetErrorHandler(old);
    return !failed;
}

static int copy(char *buf, int max, const char *s)
{
    int n = s ? strlen(s) : 0;
    if (max <= 0)
        return 0;
    if (n >= max)
        n = max - 1;
    memcpy(buf, s ? s : "", n);
    buf[n] = 0;
    return n;
}

int IsWindowVisible(Window w)
{
    XWindowAttributes a;
    XErrorHandler old = guard();
    int ok = XGetWindowAttributes(dpy, w, &a);
    return unguard(old) && ok && a.map_state == IsViewable;
}

int GetWindowRect(Window w, RECT *r)
{
    XWindowAttributes a;
    Window child;
    int x, y;
    XErrorHandler old = guard();
    int ok = XGetWindowAttributes(dpy, w, &a) && XTranslateCoordinates(dpy, w, a.root, 0, 0, &x, &y, &child);
    if (!unguard(old) || !ok)
        return 0;
    r->left = x;
    r->top = y;
    r->right = x + a.width;
    r->bottom = y + a.height;
    return 1;
}

int GetWindowText(Window w, char *buf, int max)
{
    char *name = NULL;
    XErrorHandler old = guard();
    XFetchName(dpy, w, &name);
    int n = copy(buf, max, unguard(old) ? name : NULL);
    if (name)
        XFree(name);
    return n;
}

int GetClassName(Window w, char *buf, int max)
{
    XClassHint hint = { NULL, NULL };
    XErrorHandler old = guard();
    XGetClassHint(dpy, w, &hint);
    int n = copy(buf, max, unguard(old) ? hint.res_class : NULL);
    if (hint.res_name)
        XFree(hint.res_name);
    if (hint.res_class)
        XFree(hint.res_class);
    return n;
}

/* the root window's children, from the top, as Windows enumerates them. */
int EnumWindows(WNDENUMPROC proc, void *lparam)
{
    Window root, parent, *children = NULL;
    unsigned int n;
    display();
    if (!XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &children, &n))
        return 0;
    while (n-- > 0 && proc(children[n], lparam))
        ;
    if (children)
        XFree(children);
    return 1;
}

Window FindWindowEx(Window parent, Window after, const char *cls, const char *title)
{
    Window root, up, *children = NULL, found = 0;
    unsigned int n, i;
    char buf[256];
    display();
    if (!XQueryTree(dpy, parent ? parent : DefaultRootWindow(dpy), &root, &up, &children, &n))
        return 0;
    for (i = 0; i < n && after; i++)
        if (children[i] == after)
            after = 0;
    for (i = after ? n : i; i < n && !found; i++) {
        if (cls && (GetClassName(children[i], buf, sizeof buf), strcmp(buf, cls)))
            continue;
        if (title && (GetWindowText(children[i], buf, sizeof buf), strcmp(buf, title)))
            continue;
        found = children[i];
    }
    if (children)
        XFree(children);
    return found;
}

Window FindWindow(const char *cls, const char *title)
{
    return FindWindowEx(0, 0, cls, title);
}

int SetForegroundWindow(Window w)
{
    XErrorHandler old = guard();
    XRaiseWindow(dpy, w);
    return unguard(old);
}

/* no window here is a list view, or answers any other message. */
intptr_t SendMessage(Window w, int msg, intptr_t wparam, intptr_t lparam)
{
    return 0;
}

DC *GetWindowDC(Window w)
{
    DC *dc = calloc(1, sizeof *dc);
    dc->window = w;
    return dc;
}

DC *CreateCompatibleDC(DC *dc)
{
    return calloc(1, sizeof(DC));
}

int ReleaseDC(Window w, DC *dc)
{
    free(dc);
    return 1;
}

int DeleteDC(DC *dc)
{
    free(dc);
    return 1;
}

void *CreateCompatibleBitmap(DC *dc, int width, int height)
{
    void *bitmap = NULL;
    GdipCreateBitmapFromScan0(width, height, 0, PixelFormat32bppARGB, NULL, &bitmap);
    return bitmap;
}

void *SelectObject(DC *dc, void *obj)
{
    void *old = dc->bitmap;
    dc->bitmap = obj;
    return old;
}

int DeleteObject(void *obj)
{
    for (Rgn **r = &regions; *r; r = &(*r)->next)
        if ((*r)->region == obj) {
            Rgn *gone = *r;
            *r = gone->next;
            free(gone);
            return GdipDeleteRegion(obj) == 0;
        }
    return obj && GdipDisposeImage(obj) == 0;
}

/* the window's pixels on the screen (no X window here keeps hidden ones) into the bitmap selected into dc. */
int PrintWindow(Window w, DC *dc, unsigned int flags)
{
    RECT r;
    XImage *img = NULL;
    BitmapData data;
    int x, y;
    if (!dc->bitmap || !GetWindowRect(w, &r))
        return 0;
    int x0 = r.left < 0 ? 0 : r.left, y0 = r.top < 0 ? 0 : r.top;
    int x1 = r.right, y1 = r.bottom;
    if (x1 > DisplayWidth(dpy, DefaultScreen(dpy)))
        x1 = DisplayWidth(dpy, DefaultScreen(dpy));
    if (y1 > DisplayHeight(dpy, DefaultScreen(dpy)))
        y1 = DisplayHeight(dpy, DefaultScreen(dpy));
    if (x1 <= x0 || y1 <= y0)
        return 1;
    XErrorHandler old = guard();
    img = XGetImage(dpy, DefaultRootWindow(dpy), x0, y0, x1 - x0, y1 - y0, AllPlanes, ZPixmap);
    if (!unguard(old) || !img)
        return 0;
    GpRect rect = { x0 - r.left, y0 - r.top, x1 - x0, y1 - y0 };
    if (GdipBitmapLockBits(dc->bitmap, &rect, ImageLockModeWrite, PixelFormat32bppARGB, &data) == 0) {
        for (y = 0; y < rect.Height; y++)
            for (x = 0; x < rect.Width; x++)
                ((uint32_t *) ((char *) data.Scan0 + y * data.Stride))[x] = 0xff000000 | XGetPixel(img, x, y);
        GdipBitmapUnlockBits(dc->bitmap, &data);
    }
    XDestroyImage(img);
    return 1;
}

void *CreateRectRgn(int left, int top, int right, int bottom)
{
    GpRect rect = { left, top, right - left, bottom - top };
    Rgn *r = malloc(sizeof *r);
    r->region = NULL;
    GdipCreateRegionRectI(&rect, &r->region);
    r->next = regions;
    regions = r;
    return r->region;
}

/* ERROR: no X window has a region. */
int GetWindowRgn(Window w, void *rgn)
{
    return 0;
}

/* E_NOTIMPL: there is no shell here, so no desktop folder. */
int SHGetDesktopFolder(void **folder)
{
    *folder = NULL;
    return (int) 0x80004001;
}
