/* Stand-in for the Windows calls of src/NativeMethods.cs (user32.dll, imm32.dll, kernel32.dll), so
 * the program runs under Mono on Linux. It is not Windows: it stands for a desktop with one
 * foreground window (the focus is on it, there is no caret) and one IME.
 * - WIN32_IME "open conversion" (e.g. "1 9" for hiragana) gives the IME's starting state; unset, it
 *   is closed with conversion mode 0. The Imm* calls change it, as --selftest does.
 * - WIN32_FOREGROUND "left top right bottom" is the foreground window's rectangle, read at each
 *   call; unset, GetWindowRect fails.
 * - Hooks are kept, not called: StubInput delivers one input event to them on the caller's thread,
 *   as Windows does on the program's UI thread. Only tests call it.
 * stubs/run builds it with gcc into libuser32.so, with libimm32.so and libkernel32.so linked to that
 * one file, so that the three share one state. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

typedef int BOOL;
typedef void *HANDLE;
typedef struct { int Left, Top, Right, Bottom; } RECT;
typedef struct { int X, Y; } POINT;
typedef struct { int cbSize, flags; HANDLE hwndActive, hwndFocus, hwndCapture, hwndMenuOwner, hwndMoveSize, hwndCaret; RECT rcCaret; } GUITHREADINFO;
typedef intptr_t (*HookProc)(int code, intptr_t w, intptr_t l);
typedef void (*WinEventProc)(HANDLE hook, unsigned ev, HANDLE hwnd, int obj, int child, unsigned thread, unsigned time);

#define FOREGROUND ((HANDLE)0x100)
#define IME_WINDOW ((HANDLE)0x200)
#define IME_CONTEXT ((HANDLE)0x300)
#define THREAD_ID 1
#define WM_IME_CONTROL 0x0283
#define IMC_GETCONVERSIONMODE 0x0001
#define IMC_GETOPENSTATUS 0x0005
#define WH_KEYBOARD_LL 13
#define WH_MOUSE_LL 14
#define WM_KEYUP 0x0101
#define WM_MOUSEMOVE 0x0200
#define EVENT_SYSTEM_FOREGROUND 3

static int ime_read, ime_open, ime_conv;
static HookProc keyboard_hook, mouse_hook;
static WinEventProc foreground_hook;

static void ime_start(void) {
    const char *v;
    if (ime_read) return;
    ime_read = 1;
    if ((v = getenv("WIN32_IME"))) sscanf(v, "%d %d", &ime_open, &ime_conv);
}

static BOOL foreground_rect(RECT *r) {
    const char *v = getenv("WIN32_FOREGROUND");
    return v && sscanf(v, "%d %d %d %d", &r->Left, &r->Top, &r->Right, &r->Bottom) == 4;
}

HANDLE GetForegroundWindow(void) { return FOREGROUND; }

unsigned GetWindowThreadProcessId(HANDLE h, unsigned *pid) {
    if (h != FOREGROUND) return 0;
    if (pid) *pid = (unsigned)getpid();
    return THREAD_ID;
}

BOOL GetGUIThreadInfo(unsigned tid, GUITHREADINFO *g) {
    if (tid != THREAD_ID) return 0;
    g->flags = 0;
    g->hwndActive = g->hwndFocus = FOREGROUND;
    g->hwndCapture = g->hwndMenuOwner = g->hwndMoveSize = g->hwndCaret = NULL;
    g->rcCaret = (RECT){ 0, 0, 0, 0 };
    return 1;
}

BOOL ClientToScreen(HANDLE h, POINT *p) {
    RECT r;
    if (h != FOREGROUND) return 0;
    if (foreground_rect(&r)) { p->X += r.Left; p->Y += r.Top; }
    return 1;
}

BOOL GetWindowRect(HANDLE h, RECT *r) { return h == FOREGROUND && foreground_rect(r); }

HANDLE ImmGetDefaultIMEWnd(HANDLE h) { return h == FOREGROUND ? IME_WINDOW : NULL; }
HANDLE ImmGetContext(HANDLE h) { ime_start(); return h ? IME_CONTEXT : NULL; }
BOOL ImmSetOpenStatus(HANDLE c, BOOL open) {
    if (c != IME_CONTEXT) return 0;
    ime_open = open != 0;
    return 1;
}
BOOL ImmSetConversionStatus(HANDLE c, int conv, int sent) {
    if (c != IME_CONTEXT) return 0;
    ime_conv = conv;
    return 1;
}
BOOL ImmReleaseContext(HANDLE h, HANDLE c) { return c == IME_CONTEXT; }

intptr_t SendMessageTimeout(HANDLE h, int msg, intptr_t w, intptr_t l, int flags, int timeout, intptr_t *result) {
    *result = 0;
    if (h != IME_WINDOW || msg != WM_IME_CONTROL) return 0;
    ime_start();
    if (w == IMC_GETOPENSTATUS) *result = ime_open;
    else if (w == IMC_GETCONVERSIONMODE) *result = ime_conv;
    else return 0;
    return 1;
}

HANDLE SetWindowsHookEx(int id, HookProc f, HANDLE mod, unsigned tid) {
    if (id == WH_KEYBOARD_LL) keyboard_hook = f;
    else if (id == WH_MOUSE_LL) mouse_hook = f;
    else return NULL;
    return (HANDLE)(intptr_t)id;
}
intptr_t CallNextHookEx(HANDLE h, int code, intptr_t w, intptr_t l) { return 0; }
HANDLE SetWinEventHook(unsigned a, unsigned b, HANDLE m, WinEventProc f, unsigned pid, unsigned tid, unsigned flags) {
    if (a > EVENT_SYSTEM_FOREGROUND || b < EVENT_SYSTEM_FOREGROUND) return NULL;
    foreground_hook = f;
    return (HANDLE)(intptr_t)EVENT_SYSTEM_FOREGROUND;
}

/* Not a Windows call: delivers WM_KEYUP, WM_MOUSEMOVE or EVENT_SYSTEM_FOREGROUND to the procedure
 * registered for it, on the caller's thread. Returns 0 when none is registered. */
BOOL StubInput(unsigned what) {
    if (what == WM_KEYUP && keyboard_hook) keyboard_hook(0, WM_KEYUP, 0);
    else if (what == WM_MOUSEMOVE && mouse_hook) mouse_hook(0, WM_MOUSEMOVE, 0);
    else if (what == EVENT_SYSTEM_FOREGROUND && foreground_hook)
        foreground_hook((HANDLE)(intptr_t)EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND, FOREGROUND, 0, 0, THREAD_ID, 0);
    else return 0;
    return 1;
}

HANDLE GetModuleHandle(const char *n) { return (HANDLE)0x400000; }
BOOL SetProcessWorkingSetSize(HANDLE p, intptr_t a, intptr_t b) { return 1; }
BOOL SetProcessDpiAwarenessContext(HANDLE v) { return 1; }
BOOL SetWindowDisplayAffinity(HANDLE h, unsigned a) { return 1; }
