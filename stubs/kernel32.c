/*
 * Stand-in for Windows' kernel32, built for i386 as libkernel32.so beside Program.exe. It holds
 * exactly the functions Program.cs declares, over Linux calls: named file mappings and named
 * auto-reset events are POSIX shared-memory objects ("/m.NAME" and "/e.NAME") that every process
 * naming them shares; an event is one word in shared memory, waited on with a futex. A process
 * handle is a pidfd; modules are dlopen handles.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <fcntl.h>
#include <linux/futex.h>
#include <poll.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <sys/syscall.h>
#include <time.h>
#include <unistd.h>

#include "wide.h"

enum { MAPPING = 1, EVENT, PROCESS };
typedef struct { int kind, fd; unsigned size; volatile int *word; } Handle;

static char dllDir[4096];

/* Opens or creates the shared object and grows it to at least size bytes. */
static Handle *shared(int kind, const char *prefix, const WCHAR *name, unsigned size)
{
    char *path = utf8(prefix, name);
    int fd = shm_open(path, O_RDWR | O_CREAT, 0600);
    free(path);
    struct stat st;
    if (fd < 0) return 0;
    if (fstat(fd, &st) < 0 || (st.st_size < size && ftruncate(fd, size) < 0)) { close(fd); return 0; }
    Handle *h = calloc(1, sizeof *h);
    h->kind = kind; h->fd = fd; h->size = size;
    return h;
}

void *CreateFileMappingW(void *file, void *sec, unsigned prot, unsigned hi, unsigned lo, const WCHAR *name)
{
    return file == (void *)-1 && name ? shared(MAPPING, "/m.", name, lo) : 0;
}

void *MapViewOfFile(Handle *h, unsigned access, unsigned hi, unsigned lo, size_t n)
{
    if (!h || h->kind != MAPPING) return 0;
    void *p = mmap(0, n ? n : h->size, PROT_READ | PROT_WRITE, MAP_SHARED, h->fd, lo);
    return p == MAP_FAILED ? 0 : p;
}

void *CreateEventW(void *sec, int manual, int initial, const WCHAR *name)
{
    Handle *h = name ? shared(EVENT, "/e.", name, sizeof(int)) : 0;
    if (!h) return 0;
    h->word = mmap(0, sizeof(int), PROT_READ | PROT_WRITE, MAP_SHARED, h->fd, 0);
    if (initial) __atomic_store_n(h->word, 1, __ATOMIC_SEQ_CST);
    return h;
}

int SetEvent(Handle *h)
{
    if (!h || h->kind != EVENT) return 0;
    __atomic_store_n(h->word, 1, __ATOMIC_SEQ_CST);
    syscall(SYS_futex, h->word, FUTEX_WAKE, 1, 0, 0, 0);
    return 1;
}

/* 0 when signalled (an event's signal is consumed, a process has ended), 0x102 on timeout.
   A wait on a process returns at once when a signal interrupts it. */
unsigned WaitForSingleObject(Handle *h, unsigned ms)
{
    struct timespec now, end;
    clock_gettime(CLOCK_MONOTONIC, &end);
    end.tv_sec += ms / 1000; end.tv_nsec += ms % 1000 * 1000000L;
    if (end.tv_nsec >= 1000000000L) { end.tv_sec++; end.tv_nsec -= 1000000000L; }
    if (!h) return 0xFFFFFFFF;
    if (h->kind == PROCESS) {
        struct pollfd p = { h->fd, POLLIN, 0 };
        int r = poll(&p, 1, ms == 0xFFFFFFFF ? -1 : (int)ms);
        return r > 0 ? 0 : r == 0 ? 0x102 : 0xFFFFFFFF;
    }
    if (h->kind != EVENT) return 0xFFFFFFFF;
    for (;;) {
        if (__atomic_exchange_n(h->word, 0, __ATOMIC_SEQ_CST)) return 0;
        struct timespec left, *t = 0;
        if (ms != 0xFFFFFFFF) {
            clock_gettime(CLOCK_MONOTONIC, &now);
            left.tv_sec = end.tv_sec - now.tv_sec; left.tv_nsec = end.tv_nsec - now.tv_nsec;
            if (left.tv_nsec < 0) { left.tv_sec--; left.tv_nsec += 1000000000L; }
            if (left.tv_sec < 0) return 0x102;
            t = &left;
        }
        syscall(SYS_futex, h->word, FUTEX_WAIT, 0, t, 0, 0);
    }
}

void *OpenProcess(unsigned access, int inherit, int pid)
{
    int fd = pid > 0 ? syscall(SYS_pidfd_open, pid, 0) : -1;
    if (fd < 0) return 0;
    Handle *h = calloc(1, sizeof *h);
    h->kind = PROCESS; h->fd = fd;
    return h;
}

void *GetCurrentProcess(void) { return (void *)-1; }

int SetPriorityClass(void *h, unsigned c) { return h != 0; }

void *GetModuleHandleW(const WCHAR *name) { return name ? 0 : dlopen(0, RTLD_NOW); }

/* A bare name is looked for first in the folder SetDllDirectoryW named. */
void *LoadLibraryW(const WCHAR *path)
{
    char *p = utf8("", path);
    void *m = 0;
    if (!strchr(p, '/') && dllDir[0]) {
        char *full = malloc(strlen(dllDir) + strlen(p) + 2);
        strcat(strcat(strcpy(full, dllDir), "/"), p);
        m = dlopen(full, RTLD_NOW);
        free(full);
    }
    if (!m) m = dlopen(p, RTLD_NOW);
    free(p);
    return m;
}

void *GetProcAddress(void *module, const char *name) { return module ? dlsym(module, name) : 0; }

int SetDllDirectoryW(const WCHAR *path)
{
    char *p = path ? utf8("", path) : strdup("");
    int ok = strlen(p) < sizeof dllDir;
    if (ok) strcpy(dllDir, p);
    free(p);
    return ok;
}

int SetCurrentDirectoryW(const WCHAR *path)
{
    if (!path) return 0;
    char *p = utf8("", path);
    int ok = chdir(p) == 0;
    free(p);
    return ok;
}

void RtlMoveMemory(void *d, const void *s, int n) { memmove(d, s, n); }
