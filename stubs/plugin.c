/*
 * Stand-in for a VST2-style plugin, built for i386 as libplugin.so. VSTPluginMain returns an effect
 * structure laid out as Program.cs reads it, after asking the host callback for the host's version.
 * Parameters are stored and read back; parameter 0 is a gain, and process adds gain * input to each
 * output; with PLUGIN_REPLACING=1 process does nothing and processReplacing clears each output,
 * then adds as process does. The dispatcher prints every call on standard error and acts on the
 * opcodes the helper sends: 0/1 open/close, 10 sample rate, 11 block size, 12 mains, 14/15 editor
 * open/close, 4 and 5 set and get the program name through ptr, 8 writes a parameter's name into
 * ptr, and 59 with index 27 (Escape) while the editor is open clicks the editor window's close box.
 * PLUGIN_PARAMS, PLUGIN_INPUTS and PLUGIN_OUTPUTS set the counts (10, 2, 2); PLUGIN_NO_EFFECT=1
 * makes VSTPluginMain return none.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct Effect Effect;
struct Effect {
    int magic;
    int (*dispatcher)(Effect *e, int op, int index, int value, void *ptr, float opt);
    void (*process)(Effect *e, float **in, float **out, int frames);
    void (*setParameter)(Effect *e, int index, float v);
    float (*getParameter)(Effect *e, int index);
    int programs, params, inputs, outputs, flags;
    int reserved[8];
    int uniqueId, version;
    void (*processReplacing)(Effect *e, float **in, float **out, int frames);
};
typedef int (*HostCallback)(Effect *e, int op, int index, int value, void *ptr, float opt);

void *SendMessageW(void *h, unsigned msg, void *w, void *l);

static Effect effect;
static float param[256];
static char programName[64] = "Init";
static void *editor;

static int count(const char *name, int dflt, int max)
{
    const char *v = getenv(name);
    int n = v ? atoi(v) : dflt;
    return n < 0 ? 0 : n > max ? max : n;
}

static int dispatcher(Effect *e, int op, int index, int value, void *ptr, float opt)
{
    fprintf(stderr, "plugin: dispatch op=%d index=%d value=%d opt=%g ptr=%p\n", op, index, value, opt, ptr);
    switch (op) {
    case 4:
        snprintf(programName, sizeof programName, "%s", (char *)ptr);
        fprintf(stderr, "plugin: program name set to '%s'\n", programName);
        return 1;
    case 5: strcpy(ptr, programName); return 1;
    case 8:
        if (index == 0) strcpy(ptr, "Gain");
        else sprintf(ptr, "Param %d", index);
        return 1;
    case 14: editor = ptr; return 1;
    case 15: editor = 0; return 0;
    case 59:
        if (!editor || index != 27) return 0;
        SendMessageW(editor, 0x0112, (void *)0xF060, 0); /* WM_SYSCOMMAND, SC_CLOSE */
        return 1;
    }
    return 0;
}

static void process(Effect *e, float **in, float **out, int frames)
{
    for (int ch = 0; ch < e->outputs; ch++)
        for (int i = 0; e->inputs && i < frames; i++)
            out[ch][i] += param[0] * in[ch % e->inputs][i];
}

static void processNothing(Effect *e, float **in, float **out, int frames) {}

static void processReplacing(Effect *e, float **in, float **out, int frames)
{
    for (int ch = 0; ch < e->outputs; ch++) memset(out[ch], 0, frames * sizeof **out);
    process(e, in, out, frames);
}

static void setParameter(Effect *e, int index, float v)
{
    if (index >= 0 && index < e->params) param[index] = v;
}

static float getParameter(Effect *e, int index)
{
    return index >= 0 && index < e->params ? param[index] : 0;
}

Effect *VSTPluginMain(HostCallback host)
{
    const char *none = getenv("PLUGIN_NO_EFFECT");
    fprintf(stderr, "plugin: host version %d\n", host(0, 1, 0, 0, 0, 0));
    if (none && atoi(none)) return 0;
    effect.magic = 0x56737450;
    effect.dispatcher = dispatcher;
    effect.process = process;
    effect.setParameter = setParameter;
    effect.getParameter = getParameter;
    effect.programs = 1;
    effect.params = count("PLUGIN_PARAMS", 10, 256);
    effect.inputs = count("PLUGIN_INPUTS", 2, 16);
    effect.outputs = count("PLUGIN_OUTPUTS", 2, 16);
    effect.flags = 1; /* has an editor */
    if (count("PLUGIN_REPLACING", 0, 1)) {
        effect.flags |= 16;
        effect.process = processNothing;
        effect.processReplacing = processReplacing;
    }
    effect.uniqueId = 0x4B785374;
    effect.version = 1200;
    param[0] = 1;
    for (int i = 1; i < effect.params; i++) param[i] = i / 16.0f;
    return &effect;
}
