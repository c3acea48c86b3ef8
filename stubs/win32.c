/*
 * Stand-in for the Windows user32/kernel32 calls that src/ makes, for Mono on X11.
 * It is not Windows: stubs/App.dll.config maps "user32.dll" and "kernel32.dll" to it,
 * and a window handle is the window's X id, as Mono's X11 driver makes it.
 *
 * RegisterHotKey/UnregisterHotKey grab the key on the root window of this library's own
 *   display connection (DISPLAY); keys A-Z, 0-9 and F1-F24 only. A thread reads that
 *   connection and delivers WM_HOTKEY (wParam id, lParam vk << 16 | modifiers).
 * PostMessage/SendMessage deliver the message as a ClientMessage that Mono's X11 driver
 *   takes as a posted message ("_SWF_PostMessageAtom"), handled at the receiver's next
 *   message pump. SendMessage cannot wait for the receiver, so it always returns 0.
 *   For WM_COPYDATA the struct and its payload are copied below 0x80000000 (X carries
 *   32 bits a value) and the copy is kept until the next WM_COPYDATA; it lives in this
 *   process, so the receiver must be in this process too.
 * GetSystemTime reads the clock in UTC. SetSystemTime never changes the machine's clock:
 *   it keeps the difference, which GetSystemTime adds from then on in this process.
 */
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <string.h>
#include <sys/mman.h>
#include <time.h>

#define WM_HOTKEY 0x0312
#define WM_COPYDATA 0x4A
#define MAX_HOTKEYS 256

typedef struct { uint16_t year, month, day_of_week, day, hour, minute, second, milliseconds; } SYSTEMTIME;
typedef struct { void *data; int32_t size; void *payload; } COPYDATA;
typedef struct { long hwnd; int id; unsigned modifiers, vk, mask; KeyCode code; } Hotkey;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *display;
static Atom post_atom;
static pthread_t reader;
static volatile int stopping;
static Hotkey hotkeys[MAX_HOTKEYS];
static int hotkey_count;
static int x_error;
static XErrorHandler previous_handler;
static void *copy_area;
static size_t copy_length;
static int64_t clock_offset_ms;

/* NumLock and CapsLock must not stop a hotkey, so each grab is made with and without them. */
static const unsigned lock_masks[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };

static int catch_error(Display *d, XErrorEvent *e)
{
    if (d != display)
        return previous_handler ? previous_handler(d, e) : 0;
    x_error = e->error_code;
    return 0;
}

/* Called with the lock held: errors of this connection are caught until untrap. */
static void trap(void)
{
    x_error = 0;
    previous_handler = XSetErrorHandler(catch_error);
}

static int untrap(void)
{
    XSync(display, False);
    XSetErrorHandler(previous_handler);
    return x_error;
}

static void post(long hwnd, int msg, long wparam, long lparam)
{
    XEvent event;
    memset(&event, 0, sizeof event);
    event.xclient.type = ClientMessage;
    event.xclient.window = hwnd;
    event.xclient.message_type = post_atom;
    event.xclient.format = 32;
    event.xclient.data.l[0] = hwnd;
    event.xclient.data.l[1] = msg;
    event.xclient.data.l[2] = wparam;
    event.xclient.data.l[3] = lparam;
    XSendEvent(display, hwnd, False, NoEventMask, &event);
}

static void *read_keys(void *unused)
{
    struct pollfd fd = { ConnectionNumber(display), POLLIN, 0 };
    (void)unused;
    while (!stopping) {
        pthread_mutex_lock(&lock);
        while (XPending(display)) {
            XEvent event;
            XNextEvent(display, &event);
            if (event.type != KeyPress)
                continue;
            unsigned mask = event.xkey.state & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask);
            for (int i = 0; i < hotkey_count; i++)
                if (hotkeys[i].code == event.xkey.keycode && hotkeys[i].mask == mask) {
                    trap();
                    post(hotkeys[i].hwnd, WM_HOTKEY, hotkeys[i].id, (long)(hotkeys[i].vk << 16 | hotkeys[i].modifiers));
                    untrap();
                }
        }
        pthread_mutex_unlock(&lock);
        poll(&fd, 1, 100);
    }
    return NULL;
}

/* Called with the lock held: opens the connection once; 0 when there is no display. */
static int connect_display(void)
{
    if (display)
        return 1;
    XInitThreads();
    display = XOpenDisplay(NULL);
    if (!display)
        return 0;
    post_atom = XInternAtom(display, "_SWF_PostMessageAtom", False);
    pthread_create(&reader, NULL, read_keys, NULL);
    return 1;
}

/* The thread is stopped before the process unloads X, so exit does not crash. */
__attribute__((destructor)) static void disconnect_display(void)
{
    if (!display)
        return;
    stopping = 1;
    pthread_join(reader, NULL);
}

static KeySym key_symbol(unsigned vk)
{
    if (vk >= 'A' && vk <= 'Z')
        return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9')
        return XK_0 + (vk - '0');
    if (vk >= 0x70 && vk <= 0x87)
        return XK_F1 + (vk - 0x70);
    return NoSymbol;
}

static unsigned x_mask(unsigned modifiers)
{
    return (modifiers & 1 ? Mod1Mask : 0) | (modifiers & 2 ? ControlMask : 0)
        | (modifiers & 4 ? ShiftMask : 0) | (modifiers & 8 ? Mod4Mask : 0);
}

static void grab(const Hotkey *key, int on)
{
    Window root = DefaultRootWindow(display);
    for (int i = 0; i < 4; i++) {
        if (on)
            XGrabKey(display, key->code, key->mask | lock_masks[i], root, False, GrabModeAsync, GrabModeAsync);
        else
            XUngrabKey(display, key->code, key->mask | lock_masks[i], root);
    }
}

int RegisterHotKey(void *hwnd, int id, unsigned modifiers, unsigned vk)
{
    int ok = 0;
    pthread_mutex_lock(&lock);
    KeySym symbol = key_symbol(vk);
    if (connect_display() && symbol != NoSymbol && hotkey_count < MAX_HOTKEYS) {
        Hotkey key = { (long)hwnd, id, modifiers & 0xF, vk, x_mask(modifiers), XKeysymToKeycode(display, symbol) };
        ok = key.code != 0;
        for (int i = 0; ok && i < hotkey_count; i++)
            if ((hotkeys[i].code == key.code && hotkeys[i].mask == key.mask)
                || (hotkeys[i].hwnd == key.hwnd && hotkeys[i].id == id))
                ok = 0;
        if (ok) {
            trap();
            grab(&key, 1);
            if (untrap()) {
                trap();
                grab(&key, 0);
                untrap();
                ok = 0;
            } else {
                hotkeys[hotkey_count++] = key;
            }
        }
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

int UnregisterHotKey(void *hwnd, int id)
{
    int ok = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < hotkey_count; i++) {
        if (hotkeys[i].hwnd == (long)hwnd && hotkeys[i].id == id) {
            trap();
            grab(&hotkeys[i], 0);
            untrap();
            hotkeys[i] = hotkeys[--hotkey_count];
            ok = 1;
            break;
        }
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

int PostMessage(int hwnd, int msg, int wparam, int lparam)
{
    int ok = 0;
    pthread_mutex_lock(&lock);
    if (connect_display()) {
        trap();
        post((unsigned)hwnd, msg, wparam, lparam);
        ok = untrap() == 0;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

/* lParam is a pointer for WM_COPYDATA alone; otherwise only its low 32 bits were passed. */
int SendMessage(int hwnd, int msg, int wparam, intptr_t lparam)
{
    if (msg != WM_COPYDATA || !lparam) {
        PostMessage(hwnd, msg, wparam, (int)lparam);
        return 0;
    }
    const COPYDATA *in = (const COPYDATA *)lparam;
    size_t size = in->size > 0 ? (size_t)in->size : 0;
    pthread_mutex_lock(&lock);
    if (copy_area)
        munmap(copy_area, copy_length);
    copy_length = sizeof(COPYDATA) + size;
    copy_area = mmap((void *)0x10000000, copy_length, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS, -1, 0);
    if (copy_area == MAP_FAILED || (uintptr_t)copy_area + copy_length > 0x80000000u) {
        if (copy_area != MAP_FAILED)
            munmap(copy_area, copy_length);
        copy_area = NULL;
        pthread_mutex_unlock(&lock);
        return 0;
    }
    COPYDATA *out = copy_area;
    out->data = in->data;
    out->size = in->size;
    out->payload = in->payload ? memcpy(out + 1, in->payload, size) : NULL;
    pthread_mutex_unlock(&lock);
    PostMessage(hwnd, msg, wparam, (int)(intptr_t)out);
    return 0;
}

static int64_t now_ms(void)
{
    struct timespec now;
    clock_gettime(CLOCK_REALTIME, &now);
    return (int64_t)now.tv_sec * 1000 + now.tv_nsec / 1000000;
}

void GetSystemTime(SYSTEMTIME *time)
{
    int64_t ms = now_ms() + clock_offset_ms;
    int64_t rest = (ms % 1000 + 1000) % 1000;
    time_t seconds = (time_t)((ms - rest) / 1000);
    struct tm utc;
    gmtime_r(&seconds, &utc);
    time->year = utc.tm_year + 1900;
    time->month = utc.tm_mon + 1;
    time->day_of_week = utc.tm_wday;
    time->day = utc.tm_mday;
    time->hour = utc.tm_hour;
    time->minute = utc.tm_min;
    time->second = utc.tm_sec;
    time->milliseconds = rest;
}

unsigned SetSystemTime(const SYSTEMTIME *time)
{
    static const int days[] = { 31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };
    int leap = (time->year % 4 == 0 && time->year % 100 != 0) || time->year % 400 == 0;
    if (time->month < 1 || time->month > 12 || time->day < 1
        || time->day > days[time->month - 1] + (time->month == 2 && leap)
        || time->hour >= 24 || time->minute >= 60 || time->second >= 60 || time->milliseconds >= 1000)
        return 0;
    struct tm utc = { 0 };
    utc.tm_year = time->year - 1900;
    utc.tm_mon = time->month - 1;
    utc.tm_mday = time->day;
    utc.tm_hour = time->hour;
    utc.tm_min = time->minute;
    utc.tm_sec = time->second;
    clock_offset_ms = (int64_t)timegm(&utc) * 1000 + time->milliseconds - now_ms();
    return 1;
}
