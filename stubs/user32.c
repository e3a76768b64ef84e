/*
 * Stand-in for Windows' window system (user32), built for i386 as libuser32.so beside Program.exe.
 * It holds exactly the functions Program.cs declares and draws nothing: windows are records of a
 * registered class's window procedure, messages go to that procedure, and each thread has a queue
 * of posted messages. DefWindowProcW turns a click on the close box (WM_SYSCOMMAND with SC_CLOSE)
 * into a WM_CLOSE posted to the window, and destroys a window on WM_CLOSE.
 */
#include <stdio.h>
#include "wide.h"

typedef void *(__attribute__((stdcall)) *WndProc)(void *h, unsigned msg, void *w, void *l);
typedef struct { unsigned style; WndProc proc; int clsExtra, wndExtra; void *inst, *icon, *cursor, *brush; WCHAR *menu, *name; } WNDCLASS;
typedef struct { void *hwnd; unsigned message; void *w, *l; unsigned time; int x, y; } MSG;

static struct { char *name; WndProc proc; } classes[64];
static int nClasses;
static struct { WndProc proc; int visible; } windows[1024]; /* a window's handle is its index + 1 */
static int nWindows;
static __thread MSG queue[256];
static __thread int queued;

static int live(void *h)
{
    size_t i = (size_t)h;
    return i >= 1 && i <= (size_t)nWindows && windows[i - 1].proc;
}

unsigned short RegisterClassW(const WNDCLASS *wc)
{
    char *name = utf8("", wc->name);
    for (int i = 0; i < nClasses; i++)
        if (!strcmp(classes[i].name, name)) { free(name); return 0; }
    if (nClasses == 64 || !wc->proc) { free(name); return 0; }
    classes[nClasses].name = name;
    classes[nClasses].proc = wc->proc;
    return 0xC000 + nClasses++;
}

void *CreateWindowExW(unsigned ex, const WCHAR *cls, const WCHAR *title, unsigned style, int x, int y,
                      int w, int h, void *parent, void *menu, void *inst, void *p)
{
    char *name = utf8("", cls);
    int c = 0;
    while (c < nClasses && strcmp(classes[c].name, name)) c++;
    free(name);
    if (c == nClasses || nWindows == 1024) return 0;
    windows[nWindows].proc = classes[c].proc;
    return (void *)(size_t)++nWindows;
}

int DestroyWindow(void *h)
{
    if (!live(h)) return 0;
    windows[(size_t)h - 1].proc = 0;
    int n = 0;
    for (int i = 0; i < queued; i++)
        if (queue[i].hwnd != h) queue[n++] = queue[i];
    queued = n;
    return 1;
}

/* Returns whether the window was visible before. */
int ShowWindow(void *h, int cmd)
{
    if (!live(h)) return 0;
    int was = windows[(size_t)h - 1].visible;
    windows[(size_t)h - 1].visible = cmd != 0;
    return was;
}

int UpdateWindow(void *h) { return live(h); }

/* A handle for a file that reads as an icon (reserved 0, type 1, at least one image). */
void *LoadImageW(void *inst, const WCHAR *name, unsigned type, int cx, int cy, unsigned flags)
{
    unsigned char head[6];
    char *path = utf8("", name);
    FILE *f = type == 1 && (flags & 0x10) ? fopen(path, "rb") : 0;
    free(path);
    int ok = f && fread(head, 1, 6, f) == 6 && !head[0] && !head[1] && head[2] == 1 && !head[3] && (head[4] | head[5]);
    if (f) fclose(f);
    if (!ok) return 0;
    int *icon = malloc(2 * sizeof(int));
    icon[0] = cx; icon[1] = cy;
    return icon;
}

void *SendMessageW(void *h, unsigned msg, void *w, void *l)
{
    return live(h) ? windows[(size_t)h - 1].proc(h, msg, w, l) : 0;
}

int PeekMessageW(MSG *m, void *h, unsigned min, unsigned max, unsigned remove)
{
    for (int i = 0; i < queued; i++) {
        if ((h && queue[i].hwnd != h) || ((min || max) && (queue[i].message < min || queue[i].message > max)))
            continue;
        *m = queue[i];
        if (remove & 1) memmove(queue + i, queue + i + 1, (--queued - i) * sizeof(MSG));
        return 1;
    }
    return 0;
}

/* Key messages would become character messages; no keyboard reaches this stand-in. */
int TranslateMessage(const MSG *m) { return 0; }

void *DispatchMessageW(const MSG *m) { return SendMessageW(m->hwnd, m->message, m->w, m->l); }

void *DefWindowProcW(void *h, unsigned msg, void *w, void *l)
{
    if (msg == 0x0112 && ((size_t)w & 0xFFF0) == 0xF060 && queued < 256) /* WM_SYSCOMMAND, SC_CLOSE */
        queue[queued++] = (MSG){ h, 0x0010, 0, 0 };
    else if (msg == 0x0010) /* WM_CLOSE */
        DestroyWindow(h);
    return 0;
}
