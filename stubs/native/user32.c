/* Stands in for user32 on Linux: GetAsyncKeyState over a key table the host sets, the
   foreground window and its owner for the focus check, and the WH_KEYBOARD_LL hook chain,
   run on the host's thread when it presses or releases a key (standin_key). */
#include <errno.h>
#include <stdint.h>
#include <time.h>
#include <unistd.h>

typedef intptr_t (*HOOKPROC)(int code, uintptr_t wParam, intptr_t lParam);
typedef struct { uint32_t vkCode, scanCode, flags, time; uintptr_t dwExtraInfo; } KBDLLHOOKSTRUCT;

#define MAXHOOKS 16
#define GAME_WINDOW ((intptr_t)0x10010)
#define OTHER_WINDOW ((intptr_t)0x20020)

static volatile uint8_t keys[256];
static volatile int focused = 1;
static HOOKPROC hooks[MAXHOOKS];   /* HHOOK is index + 1; a higher index is a newer hook */

/* VK_CONTROL (0x11) is down while either Ctrl key is, as Windows reports it. */
int16_t GetAsyncKeyState(int vk)
{
    int down = keys[vk & 255] || ((vk & 255) == 0x11 && (keys[0xA2] || keys[0xA3]));
    return down ? (int16_t)0x8000 : 0;
}

intptr_t GetForegroundWindow(void) { return focused ? GAME_WINDOW : OTHER_WINDOW; }

/* The game's window belongs to this process; the other one to the process that started it. */
uint32_t GetWindowThreadProcessId(intptr_t hwnd, uint32_t *pid)
{
    uint32_t owner = hwnd == GAME_WINDOW ? (uint32_t)getpid() : hwnd == OTHER_WINDOW ? (uint32_t)getppid() : 0;
    if (!owner) errno = 1400;   /* ERROR_INVALID_WINDOW_HANDLE */
    if (pid) *pid = owner;
    return owner;
}

intptr_t SetWindowsHookEx(int id, HOOKPROC proc, void *hmod, uint32_t thread)
{
    (void)hmod; (void)thread;
    if (id != 13) { errno = 87; return 0; }   /* WH_KEYBOARD_LL only */
    int top = MAXHOOKS;
    while (top > 0 && !hooks[top - 1]) top--;
    if (top == MAXHOOKS) { errno = 8; return 0; }
    hooks[top] = proc;
    return top + 1;
}

static intptr_t next(int below, int code, uintptr_t w, intptr_t l)
{
    while (--below >= 0) if (hooks[below]) return hooks[below](code, w, l);
    return 0;
}

intptr_t CallNextHookEx(intptr_t hook, int code, uintptr_t w, intptr_t l) { return next((int)hook - 1, code, w, l); }

int UnhookWindowsHookEx(intptr_t hook)
{
    if (hook < 1 || hook > MAXHOOKS || !hooks[hook - 1]) { errno = 1404; return 0; }
    hooks[hook - 1] = 0;
    return 1;
}

/* Host side. */
void standin_set_focus(int on) { focused = on; }

/* A key goes down or up: the hooks see it first (newest first); a key a hook swallows never
   reaches the game, so the key table keeps its old state. Returns 1 when the game got the key. */
int standin_key(int vk, int down)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    KBDLLHOOKSTRUCT s = { (uint32_t)vk & 255, 0, down ? 0 : 0x80, (uint32_t)(t.tv_sec * 1000 + t.tv_nsec / 1000000), 0 };
    if (next(MAXHOOKS, 0, down ? 0x100 : 0x101, (intptr_t)&s)) return 0;
    keys[vk & 255] = down != 0;
    return 1;
}
