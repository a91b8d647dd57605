/*
 * Stand-in for the Windows API functions (kernel32.dll, user32.dll, wininet.dll) that GarleTro imports
 * with DllImport, for running under Mono on Linux. Built by build.sh into libkernel32.so, libuser32.so
 * and libwininet.so. Each function does what Windows does, in the plainest way for one process.
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <fcntl.h>
#include <pthread.h>
#include <sys/syscall.h>
#include <ifaddrs.h>
#include <net/if.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/Xatom.h>
#include <X11/keysym.h>

typedef int BOOL;
typedef void *HANDLE;

#define TRUE 1
#define FALSE 0

/* ---------------- kernel32 ---------------- */

static int s_console_attached = 0;

/* A GUI process starts without a console; it can attach once to its parent's (here: the inherited stdout). */
BOOL AttachConsole(int process_id)
{
    if (s_console_attached)
    {
        return FALSE;
    }
    if (fcntl(STDOUT_FILENO, F_GETFD) == -1)
    {
        return FALSE;
    }
    s_console_attached = 1;
    return TRUE;
}

BOOL FreeConsole(void)
{
    if (!s_console_attached)
    {
        return FALSE;
    }
    s_console_attached = 0;
    return TRUE;
}

uint32_t GetCurrentThreadId(void)
{
    return (uint32_t)syscall(SYS_gettid);
}

/* ---------------- user32 ---------------- */

static int window_title_is(Display *display, Window window, const char *title)
{
    int same = 0;
    char *name = NULL;

    if (XFetchName(display, window, &name) && name != NULL)
    {
        same = strcmp(name, title) == 0;
        XFree(name);
        if (same)
        {
            return 1;
        }
    }

    Atom net_wm_name = XInternAtom(display, "_NET_WM_NAME", False);
    Atom utf8_string = XInternAtom(display, "UTF8_STRING", False);
    Atom type;
    int format;
    unsigned long count, after;
    unsigned char *value = NULL;
    if (XGetWindowProperty(display, window, net_wm_name, 0, 1024, False, utf8_string,
                           &type, &format, &count, &after, &value) == Success && value != NULL)
    {
        same = type == utf8_string && strlen(title) == count && memcmp(value, title, count) == 0;
        XFree(value);
    }
    return same;
}

static int window_class_is(Display *display, Window window, const char *class_name)
{
    int same = 0;
    XClassHint hint;

    if (XGetClassHint(display, window, &hint))
    {
        same = hint.res_class != NULL && strcmp(hint.res_class, class_name) == 0;
        XFree(hint.res_name);
        XFree(hint.res_class);
    }
    return same;
}

/* Depth-first search under parent for a window with that class (if given) and title (if given). */
static Window find_window_under(Display *display, Window parent, const char *class_name, const char *title)
{
    Window root, parent_of, *children = NULL;
    unsigned int count = 0;
    Window found = 0;

    if (!XQueryTree(display, parent, &root, &parent_of, &children, &count))
    {
        return 0;
    }
    for (unsigned int i = 0; i < count && found == 0; i++)
    {
        if ((title == NULL || window_title_is(display, children[i], title)) &&
            (class_name == NULL || window_class_is(display, children[i], class_name)))
        {
            found = children[i];
        }
        else
        {
            found = find_window_under(display, children[i], class_name, title);
        }
    }
    if (children != NULL)
    {
        XFree(children);
    }
    return found;
}

static int ignore_x_error(Display *display, XErrorEvent *error)
{
    return 0;
}

/* Looks for a window of that title on the X display; 0 when there is none (or no display). */
HANDLE FindWindow(const char *class_name, const char *title)
{
    Display *display = XOpenDisplay(NULL);
    if (display == NULL)
    {
        return NULL;
    }
    /* windows may vanish while the tree is walked */
    XErrorHandler previous = XSetErrorHandler(ignore_x_error);
    Window found = find_window_under(display, DefaultRootWindow(display), class_name, title);
    XSync(display, False);
    XSetErrorHandler(previous);
    XCloseDisplay(display);
    return (HANDLE)(uintptr_t)found;
}

/* Messages have no native target here: nothing handles them, so the result is 0. */
intptr_t SendMessage(HANDLE window, uint32_t message, intptr_t wparam, intptr_t lparam)
{
    return 0;
}

BOOL ReleaseCapture(void)
{
    return TRUE;
}

/* Window longs: one value per (window, index), kept for this process. */
struct window_long
{
    HANDLE window;
    int index;
    int32_t value;
    struct window_long *next;
};

static struct window_long *s_window_longs = NULL;
static pthread_mutex_t s_window_longs_lock = PTHREAD_MUTEX_INITIALIZER;

static struct window_long *find_window_long(HANDLE window, int index)
{
    for (struct window_long *entry = s_window_longs; entry != NULL; entry = entry->next)
    {
        if (entry->window == window && entry->index == index)
        {
            return entry;
        }
    }
    return NULL;
}

int32_t GetWindowLong(HANDLE window, int index)
{
    pthread_mutex_lock(&s_window_longs_lock);
    struct window_long *entry = find_window_long(window, index);
    int32_t value = entry != NULL ? entry->value : 0;
    pthread_mutex_unlock(&s_window_longs_lock);
    return value;
}

int32_t SetWindowLong(HANDLE window, int index, int32_t value)
{
    pthread_mutex_lock(&s_window_longs_lock);
    struct window_long *entry = find_window_long(window, index);
    if (entry == NULL)
    {
        entry = calloc(1, sizeof(*entry));
        entry->window = window;
        entry->index = index;
        entry->next = s_window_longs;
        s_window_longs = entry;
    }
    int32_t previous = entry->value;
    entry->value = value;
    pthread_mutex_unlock(&s_window_longs_lock);
    return previous;
}

#define VK_SHIFT 0x10
#define VK_CONTROL 0x11
#define VK_MENU 0x12

/* Whether a key is down now, read from the X keyboard; high bit set (0x8000) when down. */
int16_t GetKeyState(int virtual_key)
{
    KeySym keysyms[2] = { NoSymbol, NoSymbol };
    switch (virtual_key)
    {
    case VK_SHIFT:
        keysyms[0] = XK_Shift_L;
        keysyms[1] = XK_Shift_R;
        break;
    case VK_CONTROL:
        keysyms[0] = XK_Control_L;
        keysyms[1] = XK_Control_R;
        break;
    case VK_MENU:
        keysyms[0] = XK_Alt_L;
        keysyms[1] = XK_Alt_R;
        break;
    default:
        /* '0'-'9' and 'A'-'Z' share their codes with the X keysyms */
        keysyms[0] = (KeySym)virtual_key;
        break;
    }

    Display *display = XOpenDisplay(NULL);
    if (display == NULL)
    {
        return 0;
    }
    char keys[32];
    int down = 0;
    XQueryKeymap(display, keys);
    for (int i = 0; i < 2; i++)
    {
        if (keysyms[i] == NoSymbol)
        {
            continue;
        }
        KeyCode code = XKeysymToKeycode(display, keysyms[i]);
        if (code != 0 && (keys[code / 8] & (1 << (code % 8))))
        {
            down = 1;
        }
    }
    XCloseDisplay(display);
    return down ? (int16_t)0x8000 : 0;
}

/* Hooks: each one installed is kept; its handle is its record. */
typedef intptr_t (*HOOKPROC)(int code, intptr_t wparam, intptr_t lparam);

struct hook
{
    int type;
    HOOKPROC proc;
    uint32_t thread_id;
    struct hook *next;
};

static struct hook *s_hooks = NULL;
static pthread_mutex_t s_hooks_lock = PTHREAD_MUTEX_INITIALIZER;

HANDLE SetWindowsHookEx(int hook_type, HOOKPROC proc, HANDLE module, uint32_t thread_id)
{
    if (proc == NULL)
    {
        return NULL;
    }
    struct hook *entry = calloc(1, sizeof(*entry));
    entry->type = hook_type;
    entry->proc = proc;
    entry->thread_id = thread_id;
    pthread_mutex_lock(&s_hooks_lock);
    entry->next = s_hooks;
    s_hooks = entry;
    pthread_mutex_unlock(&s_hooks_lock);
    return entry;
}

/* Hands on to the hook installed before the given one for the same type and thread; 0 at the chain's end. */
intptr_t CallNextHookEx(HANDLE hook, int code, intptr_t wparam, intptr_t lparam)
{
    struct hook *current = hook;
    if (current == NULL)
    {
        return 0;
    }
    pthread_mutex_lock(&s_hooks_lock);
    struct hook *next = current->next;
    while (next != NULL && (next->type != current->type || next->thread_id != current->thread_id))
    {
        next = next->next;
    }
    pthread_mutex_unlock(&s_hooks_lock);
    return next != NULL ? next->proc(code, wparam, lparam) : 0;
}

/* ---------------- wininet ---------------- */

#define INTERNET_CONNECTION_LAN 0x02

/* Connected when a network interface other than loopback is up with an address (a LAN connection). */
BOOL InternetGetConnectedState(uint32_t *flags, uint32_t reserved)
{
    struct ifaddrs *addresses = NULL;
    int connected = 0;

    if (flags != NULL)
    {
        *flags = 0;
    }
    if (getifaddrs(&addresses) != 0)
    {
        return FALSE;
    }
    for (struct ifaddrs *a = addresses; a != NULL; a = a->ifa_next)
    {
        if (a->ifa_addr != NULL && (a->ifa_flags & IFF_UP) && (a->ifa_flags & IFF_RUNNING) &&
            !(a->ifa_flags & IFF_LOOPBACK))
        {
            connected = 1;
            break;
        }
    }
    freeifaddrs(addresses);
    if (connected && flags != NULL)
    {
        *flags = INTERNET_CONNECTION_LAN;
    }
    return connected ? TRUE : FALSE;
}
