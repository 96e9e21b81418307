/*
 * KiwisynthCAPI stand-in: a plain replacement for the built-in KiwiSynth engine library
 * libKiwisynthCAPI.so that Tortarix.Native.NativeKiwiSynth imports. It is not the real synth: each
 * engine keeps a small parameter table and plays one plain oscillator voice (sine, saw, square,
 * triangle or noise) with a linear attack/release envelope per sounding note; a noise voice decays
 * as soon as its attack is done, so it sounds as a short hit however long the note is. It lists its
 * instruments from a preset folder or a small factory set, keeps state and captures presets as
 * JSON. It has no editor.
 *
 * Conventions: every int result is 0 = ok; kw_param_info, kw_instrument_list_info and kw_version
 * return borrowed pointers that live as long as the library (or the list); the buffers of
 * kw_engine_get_state and kw_engine_capture_preset_json are malloc'd and freed with kw_free.
 *
 * Rendering: TortarixHost calls kw_engine_prepare and kw_engine_process_block itself. The output
 * buffer is INTERLEAVED floats, `channels` per frame (the host's stand-in reads the same layout);
 * the engine writes every frame of it. Each engine has its own mutex, so kw_engine_send_midi and
 * the parameter and state calls from managed threads never overlap a block being rendered.
 *
 * Preset folder (kw_instrument_list_create_from_directory, `<app>/kiwisynth`): one `.sfz` file per
 * instrument, read as SFZ text. The instrument's name is the file name without `.sfz`; its category
 * is the name of the sub-folder it lies in (bass, lead, pad, keys, organ, strings, guitar, pluck,
 * drums …; `synth` for a file directly in the folder, one level of sub-folders is read). Headers
 * (<region> …) are skipped, `//` starts a comment, and these opcodes set the voice (others are
 * ignored): sample=*sine|*saw|*square|*triangle|*noise (the SFZ generators), ampeg_attack and
 * ampeg_release (seconds), volume (dB), transpose (semitones), tune (cents), bend_up (cents, the
 * pitch-bend range). Example `kiwisynth/pad/Warm Pad.sfz`:  <region> sample=*triangle ampeg_attack=0.5
 * The manager adds the factory set after the folder's files; an instrument whose managed id
 * (lower-cased name, spaces as '-') is already listed is left out, so ids stay unique.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <dirent.h>
#include <math.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>

#define EXPORT __attribute__((visibility("default")))
#define MAX_VOICES 32
/* Amplitude of one full-velocity voice at 0 dB, so that a few voices stay below full scale. */
#define VOICE_AMPLITUDE 0.3

/* ---- parameters ---- */
typedef struct { const char* StringId; const char* DisplayName; float Min, Max, Default; } KwParamInfo;

enum { P_MIDI_OUT, P_VOLUME, P_WAVEFORM, P_ATTACK, P_RELEASE, P_TUNE, P_BEND_RANGE, PARAM_COUNT };
enum { WAVE_SINE, WAVE_SAW, WAVE_SQUARE, WAVE_TRIANGLE, WAVE_NOISE };

/* "midi_out" is kept as a switch only: the host, not the engine, reports generated MIDI. */
static const KwParamInfo g_params[PARAM_COUNT] = {
    { "midi_out", "MIDI Out", 0, 1, 0 },
    { "volume", "Volume (dB)", -60, 6, 0 },
    { "waveform", "Waveform (sine, saw, square, triangle, noise)", 0, 4, WAVE_SINE },
    { "attack", "Attack (s)", 0, 5, 0.005f },
    { "release", "Release (s)", 0, 10, 0.1f },
    { "tune", "Tune (semitones)", -24, 24, 0 },
    { "bend_range", "Pitch-bend range (semitones)", 0, 24, 2 },
};

static float clamp_param(int i, float v) {
    return v < g_params[i].Min ? g_params[i].Min : v > g_params[i].Max ? g_params[i].Max : v;
}

static void default_params(float* p) { for (int i = 0; i < PARAM_COUNT; i++) p[i] = g_params[i].Default; }

EXPORT int kw_param_count(void) { return PARAM_COUNT; }
EXPORT int kw_param_find(const char* id) {
    for (int i = 0; id && i < PARAM_COUNT; i++) if (!strcmp(g_params[i].StringId, id)) return i;
    return -1;
}
EXPORT const KwParamInfo* kw_param_info(int i) { return i >= 0 && i < PARAM_COUNT ? &g_params[i] : NULL; }
EXPORT const char* kw_version(void) { return "KiwiSynth stand-in 1.0"; }
EXPORT int kw_preset_format_version(void) { return 1; }
EXPORT void kw_free(void* p) { free(p); }

/* ---- instrument lists: built once by one caller, then only read ---- */
typedef struct { const char* Name; const char* Category; const char* Complexity; int NumTags; const char** Tags; } KwInstrumentInfo;

typedef struct {
    KwInstrumentInfo info; /* borrowed by kw_instrument_list_info; points at the fields below */
    char name[256], category[64];
    const char* tag;
    float params[PARAM_COUNT];
} Instrument;

typedef struct { Instrument** items; int count, cap; } InstrumentList;

/* The managed id is the lower-cased name with spaces as '-'; two names giving one id collide. */
static int same_id(const char* a, const char* b) {
    for (;; a++, b++) {
        char x = *a == ' ' ? '-' : *a, y = *b == ' ' ? '-' : *b;
        if (tolower((unsigned char)x) != tolower((unsigned char)y)) return 0;
        if (!x) return 1;
    }
}

/* Adds an instrument with default parameters, or returns NULL when its id is already listed. */
static Instrument* list_add(InstrumentList* l, const char* name, const char* category, const char* tag) {
    for (int i = 0; i < l->count; i++) if (same_id(l->items[i]->name, name)) return NULL;
    if (l->count == l->cap) { l->cap = l->cap ? l->cap * 2 : 16; l->items = realloc(l->items, sizeof(Instrument*) * l->cap); }
    Instrument* in = calloc(1, sizeof(Instrument));
    snprintf(in->name, sizeof in->name, "%s", name);
    snprintf(in->category, sizeof in->category, "%s", category);
    in->tag = tag;
    in->info = (KwInstrumentInfo){ in->name, in->category, "simple", tag ? 1 : 0, tag ? &in->tag : NULL };
    default_params(in->params);
    return l->items[l->count++] = in;
}

static const struct { const char *name, *category, *tag; float volume, wave, attack, release, tune; } g_factory[] = {
    { "Deep Sub", "bass", "sub", -2, WAVE_SINE, 0.005f, 0.08f, 0 },
    { "Saw Lead", "lead", "bright", -8, WAVE_SAW, 0.005f, 0.15f, 0 },
    { "Soft Pad", "pad", "slow", -4, WAVE_TRIANGLE, 0.6f, 1.5f, 0 },
    { "Glass Keys", "keys", "clean", -3, WAVE_SINE, 0.002f, 0.4f, 12 },
    { "Square Pluck", "pluck", "short", -8, WAVE_SQUARE, 0.002f, 0.05f, 0 },
    { "Drawbar Organ", "organ", "drawbar", -8, WAVE_SQUARE, 0.01f, 0.08f, 0 },
    { "Slow Strings", "strings", "ensemble", -8, WAVE_SAW, 0.3f, 0.8f, 0 },
    { "Clean Guitar", "guitar", "plucked", -6, WAVE_TRIANGLE, 0.002f, 0.3f, 0 },
    { "Noise Kit", "drums", "hits", -2, WAVE_NOISE, 0.001f, 0.15f, 0 },
    { "Mellow Reed", "reed", "breathy", -6, WAVE_TRIANGLE, 0.04f, 0.15f, 0 },
    { "Pure Pipe", "pipe", "breathy", -4, WAVE_SINE, 0.05f, 0.2f, 12 },
};

EXPORT int kw_instrument_list_add_factory(void* list) {
    if (!list) return 1;
    for (size_t i = 0; i < sizeof g_factory / sizeof g_factory[0]; i++) {
        Instrument* in = list_add(list, g_factory[i].name, g_factory[i].category, g_factory[i].tag);
        if (!in) continue;
        in->params[P_VOLUME] = g_factory[i].volume; in->params[P_WAVEFORM] = g_factory[i].wave;
        in->params[P_ATTACK] = g_factory[i].attack; in->params[P_RELEASE] = g_factory[i].release;
        in->params[P_TUNE] = g_factory[i].tune;
    }
    return 0;
}

/* Reads the opcodes of one preset file (see the top of this file) into p. */
static void read_preset(const char* path, float* p) {
    FILE* f = fopen(path, "r");
    if (!f) return;
    char line[4096], *save;
    float transpose = 0, cents = 0;
    while (fgets(line, sizeof line, f)) {
        char* comment = strstr(line, "//");
        if (comment) *comment = 0;
        for (char* tok = strtok_r(line, " \t\r\n", &save); tok; tok = strtok_r(NULL, " \t\r\n", &save)) {
            if (*tok == '<') { char* end = strchr(tok, '>'); if (!end) continue; tok = end + 1; }
            char* eq = strchr(tok, '=');
            if (!eq) continue;
            *eq = 0;
            const char* v = eq + 1;
            if (!strcmp(tok, "sample")) {
                if (!strcasecmp(v, "*sine")) p[P_WAVEFORM] = WAVE_SINE;
                else if (!strcasecmp(v, "*saw")) p[P_WAVEFORM] = WAVE_SAW;
                else if (!strcasecmp(v, "*square")) p[P_WAVEFORM] = WAVE_SQUARE;
                else if (!strcasecmp(v, "*triangle") || !strcasecmp(v, "*tri")) p[P_WAVEFORM] = WAVE_TRIANGLE;
                else if (!strcasecmp(v, "*noise")) p[P_WAVEFORM] = WAVE_NOISE;
            }
            else if (!strcmp(tok, "ampeg_attack")) p[P_ATTACK] = clamp_param(P_ATTACK, strtof(v, NULL));
            else if (!strcmp(tok, "ampeg_release")) p[P_RELEASE] = clamp_param(P_RELEASE, strtof(v, NULL));
            else if (!strcmp(tok, "volume")) p[P_VOLUME] = clamp_param(P_VOLUME, strtof(v, NULL));
            else if (!strcmp(tok, "transpose")) transpose = strtof(v, NULL);
            else if (!strcmp(tok, "tune")) cents = strtof(v, NULL);
            else if (!strcmp(tok, "bend_up")) p[P_BEND_RANGE] = clamp_param(P_BEND_RANGE, strtof(v, NULL) / 100);
        }
    }
    fclose(f);
    p[P_TUNE] = clamp_param(P_TUNE, transpose + cents / 100);
}

/* Lists the .sfz files of dir (alphabetically) and of its sub-folders, named by category. */
static int scan_directory(InstrumentList* l, const char* dir, const char* category) {
    struct dirent** names;
    int n = scandir(dir, &names, NULL, alphasort);
    if (n < 0) return 1;
    for (int i = 0; i < n; i++) {
        const char* file = names[i]->d_name;
        char path[4096]; struct stat st;
        snprintf(path, sizeof path, "%s/%s", dir, file);
        size_t len = strlen(file);
        if (*file == '.' || stat(path, &st) != 0) { /* hidden or gone */ }
        else if (S_ISDIR(st.st_mode)) { if (!category) scan_directory(l, path, file); }
        else if (len > 4 && !strcasecmp(file + len - 4, ".sfz")) {
            char name[256];
            snprintf(name, sizeof name, "%.*s", (int)(len - 4), file);
            Instrument* in = list_add(l, name, category ? category : "synth", NULL);
            if (in) read_preset(path, in->params);
        }
        free(names[i]);
    }
    free(names);
    return 0;
}

EXPORT int kw_instrument_list_add_directory(void* list, const char* dir) {
    return list && dir ? scan_directory(list, dir, NULL) : 1;
}
EXPORT void* kw_instrument_list_create_from_factory(void) {
    InstrumentList* l = calloc(1, sizeof(InstrumentList));
    kw_instrument_list_add_factory(l);
    return l;
}
/* NULL when the folder cannot be read. */
EXPORT void* kw_instrument_list_create_from_directory(const char* dir) {
    InstrumentList* l = calloc(1, sizeof(InstrumentList));
    if (kw_instrument_list_add_directory(l, dir) != 0) { free(l); return NULL; }
    return l;
}
EXPORT int kw_instrument_list_count(void* list) { return list ? ((InstrumentList*)list)->count : 0; }
EXPORT const KwInstrumentInfo* kw_instrument_list_info(void* list, int i) {
    InstrumentList* l = list;
    return l && i >= 0 && i < l->count ? &l->items[i]->info : NULL;
}
EXPORT void kw_instrument_list_destroy(void* list) {
    InstrumentList* l = list;
    if (!l) return;
    for (int i = 0; i < l->count; i++) free(l->items[i]);
    free(l->items); free(l);
}

/* ---- engines ---- */
typedef struct {
    uint8_t Type, Channel, Data1;
    float Value;              /* velocity 0..1; CC value / 127; bend -1..1 */
    int Offset;               /* frames into the next block */
    int DurationSamples;      /* 0 = until note-off */
} KwMidiEvent;

enum { EV_NOTE_ON = 1, EV_NOTE_OFF, EV_CC, EV_AFTERTOUCH, EV_POLY_AFTERTOUCH, EV_PITCH_BEND };

typedef struct {
    int active, note, releasing, delay;
    float velocity;
    double phase, level; /* level: the envelope, 0..1 */
    int64_t left;        /* frames until its own note-off; 0 = held */
    uint64_t age;
} Voice;

typedef struct {
    pthread_mutex_t lock;
    float params[PARAM_COUNT];
    char preset[256];
    double rate, bpm;
    int maxBlock, playing;
    float bend, cc[128];
    Voice voices[MAX_VOICES];
    uint64_t started;
    uint32_t noise; /* xorshift state of the noise voices */
} Engine;

/* Voices off, bend centred, controllers at rest (7 volume and 11 expression at full). */
static void reset_engine(Engine* e) {
    memset(e->voices, 0, sizeof e->voices);
    memset(e->cc, 0, sizeof e->cc);
    e->bend = 0; e->cc[7] = e->cc[11] = 1;
}

EXPORT void* kw_engine_create(void) {
    Engine* e = calloc(1, sizeof(Engine));
    pthread_mutex_init(&e->lock, NULL);
    default_params(e->params);
    e->bpm = 120;
    e->noise = 2463534242u;
    reset_engine(e);
    return e;
}
EXPORT void kw_engine_destroy(void* engine) {
    Engine* e = engine;
    if (!e) return;
    pthread_mutex_destroy(&e->lock);
    free(e);
}
EXPORT void kw_engine_reset(void* engine) {
    Engine* e = engine;
    if (!e) return;
    pthread_mutex_lock(&e->lock); reset_engine(e); pthread_mutex_unlock(&e->lock);
}

EXPORT void kw_engine_set_param(void* engine, int i, float raw) {
    Engine* e = engine;
    if (!e || i < 0 || i >= PARAM_COUNT) return;
    pthread_mutex_lock(&e->lock); e->params[i] = clamp_param(i, raw); pthread_mutex_unlock(&e->lock);
}
EXPORT float kw_engine_get_param(void* engine, int i) {
    Engine* e = engine;
    if (!e || i < 0 || i >= PARAM_COUNT) return 0;
    pthread_mutex_lock(&e->lock); float v = e->params[i]; pthread_mutex_unlock(&e->lock);
    return v;
}

EXPORT int kw_engine_load_instrument(void* engine, void* list, int index) {
    Engine* e = engine;
    const KwInstrumentInfo* info = kw_instrument_list_info(list, index);
    if (!e || !info) return 1;
    Instrument* in = ((InstrumentList*)list)->items[index];
    pthread_mutex_lock(&e->lock);
    memcpy(e->params, in->params, sizeof e->params);
    snprintf(e->preset, sizeof e->preset, "%s", in->name);
    pthread_mutex_unlock(&e->lock);
    return 0;
}

/* Nothing here follows the tempo; it is kept as the host sent it. */
EXPORT void kw_engine_set_host_bpm(void* engine, double bpm, int playing) {
    Engine* e = engine;
    if (!e) return;
    pthread_mutex_lock(&e->lock); e->bpm = bpm; e->playing = playing; pthread_mutex_unlock(&e->lock);
}
EXPORT int kw_engine_get_voice_count(void* engine) {
    Engine* e = engine;
    int n = 0;
    if (!e) return 0;
    pthread_mutex_lock(&e->lock);
    for (int i = 0; i < MAX_VOICES; i++) n += e->voices[i].active;
    pthread_mutex_unlock(&e->lock);
    return n;
}
/* 0 until the host has prepared the engine. */
EXPORT double kw_engine_get_sample_rate(void* engine) {
    Engine* e = engine;
    if (!e) return 0;
    pthread_mutex_lock(&e->lock); double r = e->rate; pthread_mutex_unlock(&e->lock);
    return r;
}
EXPORT float kw_engine_estimate_tail_seconds(void* engine) { return kw_engine_get_param(engine, P_RELEASE); }

/* A free voice, or else the oldest one. */
static Voice* take_voice(Engine* e) {
    Voice* oldest = &e->voices[0];
    for (int i = 0; i < MAX_VOICES; i++) {
        if (!e->voices[i].active) return &e->voices[i];
        if (e->voices[i].age < oldest->age) oldest = &e->voices[i];
    }
    return oldest;
}

static void release_notes(Engine* e, int note /* -1 = every note */) {
    for (int i = 0; i < MAX_VOICES; i++)
        if (e->voices[i].active && (note < 0 || e->voices[i].note == note)) e->voices[i].releasing = 1;
}

/* Note on/off, CC (7 volume, 11 expression, 120 all sound off, 123 all notes off) and pitch bend;
 * aftertouch is accepted and has no effect on the plain voice. */
EXPORT void kw_engine_send_midi(void* engine, const KwMidiEvent* ev, int count) {
    Engine* e = engine;
    if (!e || !ev) return;
    pthread_mutex_lock(&e->lock);
    for (int k = 0; k < count; k++) {
        const KwMidiEvent* m = &ev[k];
        int note = m->Data1 & 127;
        if (m->Type == EV_NOTE_ON && m->Value > 0) {
            Voice* v = take_voice(e);
            *v = (Voice){ .active = 1, .note = note, .velocity = m->Value > 1 ? 1 : m->Value,
                          .delay = m->Offset > 0 ? m->Offset : 0,
                          .left = m->DurationSamples > 0 ? m->DurationSamples : 0, .age = ++e->started };
        }
        else if (m->Type == EV_NOTE_ON || m->Type == EV_NOTE_OFF) release_notes(e, note);
        else if (m->Type == EV_CC) {
            e->cc[note] = m->Value;
            if (note == 120) memset(e->voices, 0, sizeof e->voices);
            else if (note == 123) release_notes(e, -1);
        }
        else if (m->Type == EV_PITCH_BEND) e->bend = m->Value < -1 ? -1 : m->Value > 1 ? 1 : m->Value;
    }
    pthread_mutex_unlock(&e->lock);
}

/* Called by the host whenever its rate changes; the sounding voices carry on. */
EXPORT void kw_engine_prepare(void* engine, double rate, int maxBlock) {
    Engine* e = engine;
    if (!e) return;
    pthread_mutex_lock(&e->lock); e->rate = rate; e->maxBlock = maxBlock; pthread_mutex_unlock(&e->lock);
}

static double wave(int shape, double phase, uint32_t* noise) {
    switch (shape) {
    case WAVE_NOISE:
        *noise ^= *noise << 13; *noise ^= *noise >> 17; *noise ^= *noise << 5;
        return *noise / 2147483648.0 - 1;
    case WAVE_SAW: return 2 * phase - 1;
    case WAVE_SQUARE: return phase < 0.5 ? 1 : -1;
    case WAVE_TRIANGLE: return phase < 0.5 ? 4 * phase - 1 : 3 - 4 * phase;
    default: return sin(2 * M_PI * phase);
    }
}

/* Writes n interleaved frames of `channels` floats: the sum of the sounding voices on every channel. */
EXPORT void kw_engine_process_block(void* engine, void* output, int channels, int n) {
    Engine* e = engine;
    float* out = output;
    if (!e || !out || channels <= 0 || n <= 0) return;
    memset(out, 0, sizeof(float) * channels * n);
    pthread_mutex_lock(&e->lock);
    if (e->rate > 0) {
        const float* p = e->params;
        double gain = VOICE_AMPLITUDE * pow(10, p[P_VOLUME] / 20) * e->cc[7] * e->cc[11];
        double semitones = p[P_TUNE] + e->bend * p[P_BEND_RANGE];
        double attackStep = p[P_ATTACK] > 0 ? 1 / (p[P_ATTACK] * e->rate) : 1;
        double releaseStep = p[P_RELEASE] > 0 ? 1 / (p[P_RELEASE] * e->rate) : 1;
        int shape = (int)lrintf(p[P_WAVEFORM]);
        for (int k = 0; k < MAX_VOICES; k++) {
            Voice* v = &e->voices[k];
            if (!v->active) continue;
            double step = 440 * pow(2, (v->note - 69 + semitones) / 12) / e->rate;
            for (int i = 0; i < n && v->active; i++) {
                if (v->delay > 0) { v->delay--; continue; }
                if (v->left > 0 && --v->left == 0) v->releasing = 1;
                if (v->releasing) { if ((v->level -= releaseStep) <= 0) { v->active = 0; break; } }
                else if (v->level < 1) v->level = fmin(1, v->level + attackStep);
                else if (shape == WAVE_NOISE) v->releasing = 1;
                float s = (float)(gain * v->velocity * v->level * wave(shape, v->phase, &e->noise));
                for (int c = 0; c < channels; c++) out[i * channels + c] += s;
                v->phase += step;
                v->phase -= floor(v->phase);
            }
        }
    }
    pthread_mutex_unlock(&e->lock);
}

/* ---- state and presets ---- */
typedef struct { char* data; size_t len, cap; } Buf;

static void append(Buf* b, const char* fmt, ...) {
    va_list ap, copy;
    va_start(ap, fmt); va_copy(copy, ap);
    int n = vsnprintf(NULL, 0, fmt, copy);
    va_end(copy);
    if (b->len + n + 1 > b->cap) { b->cap = (b->len + n + 1) * 2; b->data = realloc(b->data, b->cap); }
    vsnprintf(b->data + b->len, n + 1, fmt, ap);
    b->len += n;
    va_end(ap);
}

static void append_json_string(Buf* b, const char* s) {
    append(b, "\"");
    for (; *s; s++) {
        unsigned char c = (unsigned char)*s;
        if (c == '"' || c == '\\') append(b, "\\%c", c);
        else if (c < 0x20) append(b, "\\u%04x", c);
        else append(b, "%c", c);
    }
    append(b, "\"");
}

/* The state is text: the line STATE_MAGIC, then `preset=<name>` and one `<param id>=<value>` line
 * per parameter. */
#define STATE_MAGIC "kiwisynth-state 1\n"

EXPORT int kw_engine_get_state(void* engine, void** out, size_t* size) {
    Engine* e = engine;
    if (!e || !out || !size) return 1;
    Buf b = { 0 };
    pthread_mutex_lock(&e->lock);
    append(&b, "%spreset=%s\n", STATE_MAGIC, e->preset);
    for (int i = 0; i < PARAM_COUNT; i++) append(&b, "%s=%.9g\n", g_params[i].StringId, e->params[i]);
    pthread_mutex_unlock(&e->lock);
    *out = b.data; *size = b.len;
    return 0;
}

/* Replaces the parameters with those of the state (a parameter it lacks takes its default); the
 * data is copied, not kept. */
EXPORT int kw_engine_set_state(void* engine, const void* data, size_t size) {
    Engine* e = engine;
    size_t magic = strlen(STATE_MAGIC);
    if (!e || !data || size < magic || memcmp(data, STATE_MAGIC, magic) != 0) return 1;
    char* text = malloc(size + 1);
    memcpy(text, data, size); text[size] = 0;
    float params[PARAM_COUNT]; char preset[256] = "";
    default_params(params);
    char* save;
    for (char* line = strtok_r(text + magic, "\n", &save); line; line = strtok_r(NULL, "\n", &save)) {
        char* eq = strchr(line, '=');
        if (!eq) continue;
        *eq = 0;
        int i = kw_param_find(line);
        if (i >= 0) params[i] = clamp_param(i, strtof(eq + 1, NULL));
        else if (!strcmp(line, "preset")) snprintf(preset, sizeof preset, "%s", eq + 1);
    }
    free(text);
    pthread_mutex_lock(&e->lock);
    memcpy(e->params, params, sizeof params);
    memcpy(e->preset, preset, sizeof preset);
    pthread_mutex_unlock(&e->lock);
    return 0;
}

/* {"name":…,"category":…|null,"format":1,"params":{"<param id>":value,…}}, NUL-terminated. */
EXPORT int kw_engine_capture_preset_json(void* engine, const char* name, const char* category, char** out, size_t* len) {
    Engine* e = engine;
    if (!e || !out || !len) return 1;
    Buf b = { 0 };
    append(&b, "{\"name\":");
    append_json_string(&b, name ? name : "");
    append(&b, ",\"category\":");
    if (category) append_json_string(&b, category); else append(&b, "null");
    append(&b, ",\"format\":%d,\"params\":{", kw_preset_format_version());
    pthread_mutex_lock(&e->lock);
    for (int i = 0; i < PARAM_COUNT; i++) append(&b, "%s\"%s\":%.9g", i ? "," : "", g_params[i].StringId, e->params[i]);
    pthread_mutex_unlock(&e->lock);
    append(&b, "}}");
    *out = b.data; *len = b.len;
    return 0;
}

/* ---- editor: there is none; kw_editor_create refuses (NULL) ---- */
EXPORT void* kw_editor_create(void* engine, void* parent, void* list, const char* preset) {
    (void)engine; (void)parent; (void)list; (void)preset;
    return NULL;
}
EXPORT void kw_editor_destroy(void* view) { (void)view; }
EXPORT void kw_editor_idle(void* view) { (void)view; }
EXPORT void kw_editor_preferred_size(int* width, int* height) {
    if (width) *width = 0;
    if (height) *height = 0;
}
EXPORT void kw_editor_shutdown(void) {}
