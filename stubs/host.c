/*
 * Stand-in for the host program that drives Program.exe, built for i386 with the kernel32 stand-in.
 * Usage: host PLUGIN COMMAND... ; COMMAND is how Program.exe is started here (the runtime and the
 * path of Program.exe), to which the mapping name, the event prefix, PLUGIN and this process's id
 * are added. It creates the mapping and the four events, starts the helper, waits for the state
 * slot to become 1, prints what was published, then reads commands from standard input, one a line:
 *   init | dispatch OP INDEX VALUE OPT [TEXT] | set INDEX VALUE | get INDEX | rate HZ | block FRAMES
 *   mains 0/1 | cmd CODE [I0 I1 OPT] | audio FRAMES [LEFT RIGHT]... | getaudio INDEX FRAMES [LEFT
 *   RIGHT]... | open | close | editreq | quit
 * TEXT, "-" for empty, is written to the text area and passes it to the plugin; the area is
 * printed after. Audio input comes as left/right sample pairs; the first eight output frames print.
 * getaudio sends an audio block, gets parameter INDEX while it runs, then prints the block's reply.
 */
#define _GNU_SOURCE
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/wait.h>
#include <unistd.h>

typedef unsigned short WCHAR;
void *CreateFileMappingW(void *file, void *sec, unsigned prot, unsigned hi, unsigned lo, const WCHAR *name);
void *MapViewOfFile(void *h, unsigned access, unsigned hi, unsigned lo, size_t n);
void *CreateEventW(void *sec, int manual, int initial, const WCHAR *name);
int SetEvent(void *h);
unsigned WaitForSingleObject(void *h, unsigned ms);

enum { STATE = 0, CMD = 4, SEQ = 8, I0 = 16, I1 = 20, RES = 24, SLEN = 28, OPT = 32, PARAMS = 36,
       NPARAM = 68, NIN = 72, NOUT = 76, FLAGS = 80, UID = 84, VER = 88, EDITREQ = 92, ASEQ = 96,
       AACK = 100, AFRAMES = 104, ARES = 108, TEXT = 128, IN = TEXT + (1 << 20), OUT = IN + 4096 * 16,
       SIZE = OUT + 4096 * 16 };
static const char *suffix[4] = { "_req", "_ack", "_areq", "_adone" };

static char *shm, names[5][64];
static void *ev[4];
static pid_t helper;

static int *slot(int off) { return (int *)(shm + off); }
static float *fslot(int off) { return (float *)(shm + off); }

static WCHAR *wide(const char *s)
{
    static WCHAR w[64];
    int i = 0;
    for (; s[i] && i < 63; i++) w[i] = (unsigned char)s[i];
    w[i] = 0;
    return w;
}

static void cleanup(void)
{
    char path[80];
    for (int i = 0; i < 5; i++) {
        snprintf(path, sizeof path, "/%c.%s", i ? 'e' : 'm', names[i]);
        shm_unlink(path);
    }
}

/* Prints how the helper ended and leaves; waits for it when block is set. */
static void ended(int block)
{
    int st;
    if (waitpid(helper, &st, block ? 0 : WNOHANG) != helper) return;
    if (WIFEXITED(st)) printf("helper ended: exit code %d\n", WEXITSTATUS(st));
    else printf("helper ended: signal %d\n", WTERMSIG(st));
    cleanup();
    exit(0);
}

static void request(int cmd)
{
    *slot(CMD) = cmd;
    (*slot(SEQ))++;
    SetEvent(ev[0]);
    if (WaitForSingleObject(ev[1], 10000)) { printf("no ACK\n"); ended(0); return; }
    printf("RES=%d\n", *slot(RES));
}

int main(int argc, char **argv)
{
    if (argc < 3) { fprintf(stderr, "usage: host PLUGIN COMMAND...\n"); return 2; }
    snprintf(names[0], 64, "kxhost.%d", getpid());
    for (int i = 0; i < 4; i++) snprintf(names[i + 1], 64, "kxhost.%d.ev%s", getpid(), suffix[i]);
    shm = MapViewOfFile(CreateFileMappingW((void *)-1, 0, 4, 0, SIZE, wide(names[0])), 6, 0, 0, SIZE);
    for (int i = 0; i < 4; i++) ev[i] = CreateEventW(0, 0, 0, wide(names[i + 1]));
    if (!shm || !ev[0] || !ev[1] || !ev[2] || !ev[3]) { fprintf(stderr, "host: no shared memory\n"); return 2; }

    char pid[16], prefix[64];
    snprintf(pid, sizeof pid, "%d", getpid());
    snprintf(prefix, sizeof prefix, "kxhost.%d.ev", getpid());
    char **args = calloc(argc + 4, sizeof *args);
    memcpy(args, argv + 2, (argc - 2) * sizeof *args);
    args[argc - 2] = names[0]; args[argc - 1] = prefix; args[argc] = argv[1]; args[argc + 1] = pid;
    fflush(stdout);
    if ((helper = fork()) == 0) { execvp(args[0], args); perror("host: exec"); _exit(127); }
    printf("helper pid %d\n", helper);
    while (*slot(STATE) != 1) { ended(0); usleep(10000); }
    printf("published: params=%d inputs=%d outputs=%d flags=%d uid=%d version=%d\nparams:",
           *slot(NPARAM), *slot(NIN), *slot(NOUT), *slot(FLAGS), *slot(UID), *slot(VER));
    for (int i = 0; i < 8; i++) printf(" %g", *fslot(PARAMS + 4 * i));
    printf("\nstate 1\n");
    fflush(stdout);

    char line[4096], word[16], text[1024];
    int seq = 0;
    while (fgets(line, sizeof line, stdin)) {
        int a = 0, b = 0, c = 0, n;
        float f = 0;
        *word = *text = 0;
        if (sscanf(line, "%15s%n", word, &n) < 1) continue;
        char *rest = line + n;
        *slot(SLEN) = 0;
        if (!strcmp(word, "init")) request(1);
        else if (!strcmp(word, "dispatch") && sscanf(rest, "%d %d %d %f %1023s", &a, &b, &c, &f, text) >= 4) {
            *slot(I0) = a; *slot(I1) = b; *slot(RES) = c; *fslot(OPT) = f;
            if (*text) {
                strcpy(shm + TEXT, strcmp(text, "-") ? text : "");
                *slot(SLEN) = strlen(shm + TEXT) + 1;
            }
            request(2);
            if (*text) printf("TEXT='%s'\n", shm + TEXT);
        }
        else if (!strcmp(word, "set") && sscanf(rest, "%d %f", &a, &f) == 2) { *slot(I0) = a; *fslot(OPT) = f; request(3); }
        else if (!strcmp(word, "get") && sscanf(rest, "%d", &a) == 1) {
            *slot(I0) = a; request(4);
            printf("VALUE=%g\n", *fslot(RES));
        }
        else if (!strcmp(word, "rate") && sscanf(rest, "%f", &f) == 1) { *fslot(OPT) = f; request(9); }
        else if (!strcmp(word, "block") && sscanf(rest, "%d", &a) == 1) { *slot(I0) = a; request(10); }
        else if (!strcmp(word, "mains") && sscanf(rest, "%d", &a) == 1) { *slot(I0) = a; request(11); }
        else if (!strcmp(word, "cmd") && sscanf(rest, "%d %d %d %f", &c, &a, &b, &f) >= 1) {
            *slot(I0) = a; *slot(I1) = b; *fslot(OPT) = f; request(c);
        }
        else if ((!strcmp(word, "audio") && sscanf(rest, "%d%n", &a, &n) == 1) ||
                 (!strcmp(word, "getaudio") && sscanf(rest, "%d %d%n", &b, &a, &n) == 2)) {
            memset(shm + IN, 0, 2 * 4096 * 4);
            float *in = fslot(IN);
            rest += n;
            for (int i = 0; i < 4096 && sscanf(rest, "%f%n", &f, &n) == 1; i++, rest += n)
                in[(i & 1) * 4096 + i / 2] = f;
            *slot(AFRAMES) = a; *slot(ASEQ) = ++seq;
            SetEvent(ev[2]);
            if (!strcmp(word, "getaudio")) {
                *slot(I0) = b; request(4);
                printf("VALUE=%g\n", *fslot(RES));
            }
            if (WaitForSingleObject(ev[3], 10000)) { printf("no audio reply\n"); ended(0); continue; }
            printf("AACK=%d RES=%d OUT=", *slot(AACK), *slot(ARES));
            for (int i = 0; i < *slot(ARES) && i < 8; i++)
                printf("%s%g,%g", i ? " " : "", *fslot(OUT + 4 * i), *fslot(OUT + 4 * (4096 + i)));
            printf("\n");
        }
        else if (!strcmp(word, "open")) request(5);
        else if (!strcmp(word, "close")) request(6);
        else if (!strcmp(word, "editreq")) {
            *slot(EDITREQ) = 1;
            for (int i = 0; i < 500 && *slot(EDITREQ); i++) usleep(10000);
            printf("EDITREQ=%d\n", *slot(EDITREQ));
        }
        else if (!strcmp(word, "quit")) { request(8); fflush(stdout); ended(1); }
        else printf("unknown command: %s", line);
        fflush(stdout);
    }
    cleanup();
    return 0;
}
