/*
 * KiwipulseCAPI stand-in: a plain replacement for the Kiwipulse drum engine libKiwipulseCAPI.so
 * that Tortarix.Native.NativeKiwipulse imports. It is not the real engine: it keeps a kit of up to
 * eight tracks (pads on notes 60..67 with a name, a machine, gain, pan, choke group and chromatic
 * and muted flags, plus four parameters each), four macros, a kit generation counter and hit
 * statistics; it queues note-ons at their SampleTime on the host's frame clock (-1 = now) and, in
 * kp_process, renders each hit as a short plain sound: a sine that drops from a higher pitch to
 * the machine's own, mixed with noise, under an exponential decay. It has no editor (capability
 * bit 8 clear; kp_editor_create answers Unsupported) and no multiple outputs (kp_process_multi
 * answers Unsupported).
 *
 * Each engine has its own mutex: the host calls kp_process on its render thread while managed
 * code plays hits and reads the kit from others.
 *
 * Copy-out calls (kp_save_package, kp_get_last_error): dst NULL with capacity 0 answers Ok with
 * the full size in *length; a buffer smaller than that answers BufferSize with *length 0, so a
 * length never exceeds the buffer.
 *
 * Package format (kp_save_package / kp_load_package), numbers little-endian:
 *   "KPK1"                         magic and format version, 4 bytes
 *   u8  trackCount                 0..8
 *   f32 macro[4]                   macro values, 0..1
 *   per track:
 *     u8 midiNote, u8 kitSlot, u8 chokeGroup, u8 flags (1 chromatic, 2 muted)
 *     f32 gain, f32 pan, f32 param[4] (Tune, Decay, Noise, Level)
 *     u8 nameLength, name bytes (UTF-8, at most 47)
 *     u8 machineLength, machine name bytes (one of the machines below)
 */
#include <math.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))
#define PI 3.14159265358979323846
#define MAX_TRACKS 8
#define BASE_NOTE 60
#define MACROS 4
#define PARAMS 4
#define MAX_LOCKS 8
#define QUEUE_SIZE 256
#define MAX_VOICES 32
#define CHOKE_SECONDS 0.005
#define ATTACK_SECONDS 0.001

enum { KP_OK, KP_INVALID_ARG, KP_STATE, KP_ALLOC, KP_VERSION, KP_BUFFER_SIZE, KP_INTERNAL, KP_UNSUPPORTED };
enum { CAP_NOTE_LOCKS = 2, CAP_SOUND_LOCK = 4 };
enum { P_TUNE, P_DECAY, P_NOISE, P_LEVEL };

/* ---- structs shared with managed code (layouts fixed by Tortarix.Native's structs) ---- */
typedef struct { int Track, MidiNote; float Velocity; int SoundOverride; int64_t SampleTime; uint64_t Reserved; } KpNote;
typedef struct { int ParamId; float Value; } KpNoteLock;
typedef struct { uint32_t StructSize; int Playing; double Bpm; int64_t Playhead; } KpTransport;
typedef struct { uint32_t StructSize; int MidiNote, KitSlot, ChokeGroup, Chromatic, Muted; float Gain, Pan; char Name[48], Machine[24]; } KpTrackInfo;
typedef struct { uint32_t StructSize, Queued, Played, Dropped, Late, Flushed; } KpStats;
typedef struct { uint32_t StructSize; float Value; char Name[24]; } KpMacroInfo;
typedef struct { uint32_t StructSize; int ParamId; float Min, Max, Default; int IsSwitch, ChoiceCount; char Name[32]; } KpParamInfo;
_Static_assert(sizeof(KpNote) == 32 && sizeof(KpNoteLock) == 8 && sizeof(KpTransport) == 24, "note/transport layout");
_Static_assert(sizeof(KpTrackInfo) == 104 && sizeof(KpStats) == 24 && sizeof(KpMacroInfo) == 32 && sizeof(KpParamInfo) == 60, "info layout");

/* A machine is a recipe: its pitch (0 = noise only), how far above it a hit starts, and the
 * defaults of the Decay (seconds to fall 60 dB, when the hit ends) and Noise (0 tone .. 1 noise). */
typedef struct { const char* name; float freq, sweep, decay, noise; } Machine;
static const Machine g_machines[] = {
    { "Sine kick", 50, 4.0f, 0.35f, 0.02f }, { "Snare", 180, 1.6f, 0.22f, 0.65f },
    { "Closed hat", 0, 1, 0.06f, 1 }, { "Open hat", 0, 1, 0.45f, 1 },
    { "Tom", 100, 1.8f, 0.3f, 0.05f }, { "Clap", 1000, 1, 0.18f, 0.9f },
    { "Cymbal", 0, 1, 1.2f, 1 }, { "Rim", 900, 1, 0.05f, 0.25f },
};
#define MACHINE_COUNT (int)(sizeof(g_machines) / sizeof(g_machines[0]))

static const struct { const char* name; int machine, choke; float gain, pan, tune; } g_factory[MAX_TRACKS] = {
    { "Kick", 0, 0, 1.0f, 0, 0 }, { "Snare", 1, 0, 0.9f, 0, 0 },
    { "Closed Hat", 2, 1, 0.6f, 0.2f, 0 }, { "Open Hat", 3, 1, 0.6f, 0.2f, 0 },
    { "Low Tom", 4, 0, 0.8f, -0.3f, 0 }, { "High Tom", 4, 0, 0.8f, 0.3f, 5 },
    { "Clap", 5, 0, 0.8f, -0.1f, 0 }, { "Crash", 6, 0, 0.5f, -0.2f, 0 },
};

static const struct { const char* name; float min, max; } g_params[PARAMS] = {
    { "Tune", -24, 24 }, { "Decay", 0.01f, 2 }, { "Noise", 0, 1 }, { "Level", 0, 1 },
};

/* Macros are kit-wide: Tune (0.5 = as set, +-12 semitones), Decay (0.5 = as set, x0.25..x4),
 * Noise (0.5 = as set, +-0.5) and Drive (0 = clean, 1 = heavy soft clipping). */
static const char* g_macroNames[MACROS] = { "Tune", "Decay", "Noise", "Drive" };
static const float g_macroDefaults[MACROS] = { 0.5f, 0.5f, 0.5f, 0 };

typedef struct { int note, slot, choke, chromatic, muted, machine; float gain, pan, param[PARAMS]; char name[48]; } KitTrack;
typedef struct { KpNote note; KpNoteLock locks[MAX_LOCKS]; int lockCount; } Hit;
typedef struct {
    int track, active, delay; long pos, length, fadeLeft, fadeTotal; uint32_t seed;
    double phase, freq, sweep, sweepMul, env, envMul; float amp, noise, gl, gr;
} Voice;

typedef struct {
    pthread_mutex_t lock;
    double rate; int maxBlock, prepared;
    KitTrack tracks[MAX_TRACKS]; int trackCount;
    float macro[MACROS];
    uint32_t generation;
    KpStats stats;
    Hit queue[QUEUE_SIZE]; int queued;
    Voice voices[MAX_VOICES];
    int64_t clock; /* the playhead used when the host passes no transport */
    char error[160];
} Engine;

#define LOCK pthread_mutex_lock(&e->lock)
#define UNLOCK pthread_mutex_unlock(&e->lock)

static int fail(Engine* e, int code, const char* format, ...) {
    va_list args; va_start(args, format); vsnprintf(e->error, sizeof e->error, format, args); va_end(args);
    return code;
}

static float clampf(float v, float lo, float hi) { return v < lo ? lo : v > hi ? hi : v; }

static void copy_name(char* dst, int size, const char* src) { strncpy(dst, src, size - 1); dst[size - 1] = 0; }

static void factory_kit(Engine* e) {
    e->trackCount = MAX_TRACKS;
    for (int t = 0; t < MAX_TRACKS; t++) {
        KitTrack* k = &e->tracks[t]; const Machine* m = &g_machines[g_factory[t].machine];
        memset(k, 0, sizeof *k);
        k->note = BASE_NOTE + t; k->slot = t; k->choke = g_factory[t].choke; k->machine = g_factory[t].machine;
        k->gain = g_factory[t].gain; k->pan = g_factory[t].pan;
        k->param[P_TUNE] = g_factory[t].tune; k->param[P_DECAY] = m->decay; k->param[P_NOISE] = m->noise; k->param[P_LEVEL] = 0.8f;
        copy_name(k->name, sizeof k->name, g_factory[t].name);
    }
}

/* Copies size bytes out under the two-call rule in the header. */
static int copy_out(Engine* e, uint8_t* dst, int capacity, int* length, const void* src, int size) {
    if (!length) return fail(e, KP_INVALID_ARG, "length is NULL");
    *length = 0;
    if (!dst) { if (capacity) return fail(e, KP_INVALID_ARG, "dst is NULL with capacity %d", capacity); *length = size; return KP_OK; }
    if (capacity < size) return fail(e, KP_BUFFER_SIZE, "%d bytes needed, the buffer holds %d", size, capacity);
    memcpy(dst, src, size); *length = size;
    return KP_OK;
}

/* ---- lifecycle ---- */

EXPORT int kp_abi_version(void) { return 1; }

/* flags: 0 = the factory kit, 1 = an empty kit (a package is loaded over it). */
EXPORT int kp_create(int abi, uint32_t flags, void** out) {
    if (!out) return KP_INVALID_ARG;
    *out = NULL;
    if (abi != 1) return KP_VERSION;
    if (flags > 1) return KP_INVALID_ARG;
    Engine* e = calloc(1, sizeof *e);
    if (!e) return KP_ALLOC;
    pthread_mutex_init(&e->lock, NULL);
    memcpy(e->macro, g_macroDefaults, sizeof e->macro);
    if (flags == 0) factory_kit(e);
    e->generation = 1;
    *out = e;
    return KP_OK;
}

EXPORT void kp_destroy(Engine* e) {
    if (!e) return;
    pthread_mutex_destroy(&e->lock);
    free(e);
}

EXPORT int kp_prepare(Engine* e, double rate, int maxBlock) {
    if (!e) return KP_INVALID_ARG;
    LOCK;
    int r = KP_OK;
    if (!(rate > 0) || maxBlock <= 0) r = fail(e, KP_INVALID_ARG, "cannot prepare for %g Hz, blocks of %d", rate, maxBlock);
    else { e->rate = rate; e->maxBlock = maxBlock; e->prepared = 1; memset(e->voices, 0, sizeof e->voices); }
    UNLOCK;
    return r;
}

EXPORT int kp_get_capabilities(Engine* e, uint32_t* flags) {
    if (!e || !flags) return KP_INVALID_ARG;
    *flags = CAP_NOTE_LOCKS | CAP_SOUND_LOCK;
    return KP_OK;
}

EXPORT int kp_get_last_error(Engine* e, uint8_t* dst, int capacity, int* length) {
    if (!e) return KP_INVALID_ARG;
    LOCK;
    char text[sizeof e->error]; memcpy(text, e->error, sizeof text);
    int r = copy_out(e, dst, capacity, length, text, (int)strlen(text));
    memcpy(e->error, text, sizeof text); /* reading the error leaves it in place */
    UNLOCK;
    return r;
}

EXPORT void kp_poll(Engine* e) { (void)e; /* nothing is generated, so nothing to drain */ }

/* ---- playing ---- */

/* Queues one hit. A hit on a pad the kit lacks, on a muted pad or past a full queue is counted as
 * dropped; malformed calls are refused. Lock values are offsets added to the pad's parameter. */
EXPORT int kp_note_on(Engine* e, const KpNote* note, const KpNoteLock* locks, int lockCount) {
    if (!e) return KP_INVALID_ARG;
    LOCK;
    int r = KP_OK;
    if (!note) r = fail(e, KP_INVALID_ARG, "note is NULL");
    else if (note->Track < 0 || note->Track >= MAX_TRACKS) r = fail(e, KP_INVALID_ARG, "no pad %d", note->Track);
    else if (lockCount < 0 || lockCount > MAX_LOCKS || (lockCount && !locks)) r = fail(e, KP_INVALID_ARG, "bad lock count %d", lockCount);
    else if (!isfinite(note->Velocity) || note->SoundOverride < -1 || note->SoundOverride >= e->trackCount)
        r = fail(e, KP_INVALID_ARG, "bad velocity or sound %d", note->SoundOverride);
    for (int i = 0; r == KP_OK && i < lockCount; i++)
        if (locks[i].ParamId < 0 || locks[i].ParamId >= PARAMS || !isfinite(locks[i].Value))
            r = fail(e, KP_INVALID_ARG, "bad lock on parameter %d", locks[i].ParamId);
    if (r == KP_OK) {
        e->stats.Queued++;
        if (note->Track >= e->trackCount || e->tracks[note->Track].muted || e->queued == QUEUE_SIZE) e->stats.Dropped++;
        else {
            Hit* h = &e->queue[e->queued++];
            h->note = *note; h->lockCount = lockCount;
            if (lockCount) memcpy(h->locks, locks, sizeof *locks * lockCount);
        }
    }
    UNLOCK;
    return r;
}

/* Queued hits that have not started are discarded (counted as flushed); sounding hits ring on. */
EXPORT void kp_flush_notes(Engine* e) {
    if (!e) return;
    LOCK; e->stats.Flushed += e->queued; e->queued = 0; UNLOCK;
}

static void start_voice(Engine* e, const Hit* h, int delay) {
    const KitTrack* pad = &e->tracks[h->note.Track];
    const KitTrack* sound = h->note.SoundOverride >= 0 ? &e->tracks[h->note.SoundOverride] : pad;
    const Machine* m = &g_machines[sound->machine];
    float p[PARAMS]; memcpy(p, sound->param, sizeof p);
    for (int i = 0; i < h->lockCount; i++) p[h->locks[i].ParamId] += h->locks[i].Value;
    for (int i = 0; i < PARAMS; i++) p[i] = clampf(p[i], g_params[i].min, g_params[i].max);

    double semis = p[P_TUNE] + (e->macro[0] - 0.5) * 24 + (pad->chromatic ? h->note.MidiNote - BASE_NOTE : 0);
    double decay = p[P_DECAY] * pow(4.0, (e->macro[1] - 0.5) * 2);
    Voice* v = NULL;
    for (int i = 0; i < MAX_VOICES && !v; i++) if (!e->voices[i].active) v = &e->voices[i];
    if (!v) { v = &e->voices[0]; for (int i = 1; i < MAX_VOICES; i++) if (e->voices[i].pos > v->pos) v = &e->voices[i]; }
    memset(v, 0, sizeof *v);
    v->active = 1; v->track = h->note.Track; v->delay = delay;
    v->length = (long)(decay * e->rate) + 1;
    v->env = 1; v->envMul = exp(log(0.001) / (decay * e->rate));
    v->freq = m->freq * pow(2.0, semis / 12); v->sweep = m->sweep - 1; v->sweepMul = exp(-1.0 / (0.03 * e->rate));
    v->noise = m->freq > 0 ? clampf(p[P_NOISE] + e->macro[2] - 0.5f, 0, 1) : 1;
    v->amp = clampf(h->note.Velocity, 0, 1) * pad->gain * p[P_LEVEL];
    v->gl = pad->pan > 0 ? 1 - pad->pan : 1; v->gr = pad->pan < 0 ? 1 + pad->pan : 1;
    v->seed = 0x9e3779b9u ^ (uint32_t)(h->note.Track * 7919 + e->stats.Played);
    /* A choke group silences the other pads of the group within a few milliseconds. */
    for (int i = 0; pad->choke > 0 && i < MAX_VOICES; i++) {
        Voice* o = &e->voices[i];
        if (o != v && o->active && o->track != v->track && e->tracks[o->track].choke == pad->choke && !o->fadeTotal)
            o->fadeTotal = o->fadeLeft = (long)(CHOKE_SECONDS * e->rate) + 1;
    }
}

static void render_voice(Engine* e, Voice* v, float* l, float* r, int n) {
    float drive = 1 + 4 * e->macro[3], norm = tanhf(drive);
    long attack = (long)(ATTACK_SECONDS * e->rate) + 1;
    for (int i = v->delay; i < n && v->active; i++) {
        double f = v->freq * (1 + v->sweep);
        float tone = (float)sin(2 * PI * v->phase);
        v->seed = v->seed * 1664525u + 1013904223u;
        float noise = (float)(v->seed >> 8) / 8388608.0f - 1;
        float x = (1 - v->noise) * tone + v->noise * noise;
        if (e->macro[3] > 0) x = tanhf(x * drive) / norm;
        x *= v->amp * (float)v->env * (v->pos < attack ? (float)v->pos / attack : 1);
        if (v->fadeTotal) { x *= (float)v->fadeLeft / v->fadeTotal; if (--v->fadeLeft <= 0) v->active = 0; }
        l[i] += x * v->gl; r[i] += x * v->gr;
        v->phase += f / e->rate; v->phase -= floor(v->phase);
        v->sweep *= v->sweepMul; v->env *= v->envMul;
        if (++v->pos >= v->length) v->active = 0;
    }
    v->delay = 0;
}

/* Renders n frames (n <= the prepared block size) into the planar outputs. A hit whose SampleTime
 * falls inside the block starts at its frame; one already past starts at once and counts as late. */
EXPORT int kp_process(Engine* e, float* l, float* r, int n, const KpTransport* transport) {
    if (!e) return KP_INVALID_ARG;
    LOCK;
    int result = KP_OK;
    if (!l || !r || n < 0) result = fail(e, KP_INVALID_ARG, "bad output buffers");
    else if (!e->prepared) result = fail(e, KP_STATE, "kp_process before kp_prepare");
    else if (n > e->maxBlock) result = fail(e, KP_INVALID_ARG, "%d frames exceed the block size %d", n, e->maxBlock);
    if (result == KP_OK) {
        int64_t playhead = transport && transport->StructSize >= sizeof(KpTransport) ? transport->Playhead : e->clock;
        memset(l, 0, sizeof(float) * n); memset(r, 0, sizeof(float) * n);
        int kept = 0;
        for (int i = 0; i < e->queued; i++) {
            Hit* h = &e->queue[i];
            int64_t at = h->note.SampleTime < 0 ? playhead : h->note.SampleTime;
            if (at >= playhead + n) { e->queue[kept++] = *h; continue; }
            if (at < playhead) e->stats.Late++;
            start_voice(e, h, at < playhead ? 0 : (int)(at - playhead));
            e->stats.Played++;
        }
        e->queued = kept;
        for (int i = 0; i < MAX_VOICES; i++) if (e->voices[i].active) render_voice(e, &e->voices[i], l, r, n);
        e->clock = playhead + n;
    }
    UNLOCK;
    return result;
}

EXPORT int kp_process_multi(Engine* e, float** pairs, int numPairs, int n, const KpTransport* transport) {
    (void)pairs; (void)numPairs; (void)n; (void)transport;
    if (!e) return KP_INVALID_ARG;
    LOCK; int r = fail(e, KP_UNSUPPORTED, "this engine has no separate outputs"); UNLOCK;
    return r;
}

/* ---- kit inspection ---- */

EXPORT int kp_get_track_info(Engine* e, int track, KpTrackInfo* info) {
    if (!e) return KP_INVALID_ARG;
    LOCK;
    int r = KP_OK;
    if (!info || info->StructSize < sizeof *info) r = fail(e, KP_INVALID_ARG, "bad KpTrackInfo");
    else if (track < 0 || track >= e->trackCount) r = fail(e, KP_INVALID_ARG, "no track %d in the kit", track);
    else {
        const KitTrack* k = &e->tracks[track];
        info->MidiNote = k->note; info->KitSlot = k->slot; info->ChokeGroup = k->choke;
        info->Chromatic = k->chromatic; info->Muted = k->muted; info->Gain = k->gain; info->Pan = k->pan;
        copy_name(info->Name, sizeof info->Name, k->name);
        copy_name(info->Machine, sizeof info->Machine, g_machines[k->machine].name);
    }
    UNLOCK;
    return r;
}

/* The generation starts at 1 and moves on each time a package replaces the kit. */
EXPORT int kp_get_kit_generation(Engine* e, uint32_t* generation) {
    if (!e || !generation) return KP_INVALID_ARG;
    LOCK; *generation = e->generation; UNLOCK;
    return KP_OK;
}

EXPORT int kp_get_stats(Engine* e, KpStats* stats) {
    if (!e) return KP_INVALID_ARG;
    LOCK;
    int r = KP_OK;
    if (!stats || stats->StructSize < sizeof *stats) r = fail(e, KP_INVALID_ARG, "bad KpStats");
    else { uint32_t size = stats->StructSize; *stats = e->stats; stats->StructSize = size; }
    UNLOCK;
    return r;
}

EXPORT void kp_reset_stats(Engine* e) {
    if (!e) return;
    LOCK; memset(&e->stats, 0, sizeof e->stats); UNLOCK;
}

EXPORT int kp_get_macro(Engine* e, int index, KpMacroInfo* info) {
    if (!e) return KP_INVALID_ARG;
    LOCK;
    int r = KP_OK;
    if (!info || info->StructSize < sizeof *info) r = fail(e, KP_INVALID_ARG, "bad KpMacroInfo");
    else if (index < 0 || index >= MACROS) r = fail(e, KP_INVALID_ARG, "no macro %d", index);
    else { info->Value = e->macro[index]; copy_name(info->Name, sizeof info->Name, g_macroNames[index]); }
    UNLOCK;
    return r;
}

/* Macro values are 0..1; a value outside is clamped. */
EXPORT int kp_set_macro(Engine* e, int index, float value) {
    if (!e) return KP_INVALID_ARG;
    LOCK;
    int r = KP_OK;
    if (index < 0 || index >= MACROS) r = fail(e, KP_INVALID_ARG, "no macro %d", index);
    else if (!isfinite(value)) r = fail(e, KP_INVALID_ARG, "macro value is not a number");
    else e->macro[index] = clampf(value, 0, 1);
    UNLOCK;
    return r;
}

EXPORT int kp_get_param_count(Engine* e, int track, int* count) {
    if (!e) return KP_INVALID_ARG;
    LOCK;
    int r = KP_OK;
    if (!count) r = fail(e, KP_INVALID_ARG, "count is NULL");
    else if (track < 0 || track >= e->trackCount) r = fail(e, KP_INVALID_ARG, "no track %d in the kit", track);
    else *count = PARAMS;
    UNLOCK;
    return r;
}

/* The parameter ids are 0..3; Default is the value the track holds (there is no setter). */
EXPORT int kp_get_param(Engine* e, int track, int index, KpParamInfo* info) {
    if (!e) return KP_INVALID_ARG;
    LOCK;
    int r = KP_OK;
    if (!info || info->StructSize < sizeof *info) r = fail(e, KP_INVALID_ARG, "bad KpParamInfo");
    else if (track < 0 || track >= e->trackCount) r = fail(e, KP_INVALID_ARG, "no track %d in the kit", track);
    else if (index < 0 || index >= PARAMS) r = fail(e, KP_INVALID_ARG, "no parameter %d", index);
    else {
        info->ParamId = index; info->Min = g_params[index].min; info->Max = g_params[index].max;
        info->Default = e->tracks[track].param[index]; info->IsSwitch = 0; info->ChoiceCount = 0;
        copy_name(info->Name, sizeof info->Name, g_params[index].name);
    }
    UNLOCK;
    return r;
}

/* ---- packages ---- */

static void put_f32(uint8_t* p, float v) { uint32_t u; memcpy(&u, &v, 4); for (int i = 0; i < 4; i++) p[i] = (uint8_t)(u >> (8 * i)); }
static float get_f32(const uint8_t* p) { uint32_t u = 0; for (int i = 0; i < 4; i++) u |= (uint32_t)p[i] << (8 * i); float v; memcpy(&v, &u, 4); return v; }

/* Writes the package into out (when not NULL) and returns its size. */
static int write_package(const Engine* e, uint8_t* out) {
    uint8_t buffer[128]; int size = 0;
#define EMIT(src, count) do { if (out) memcpy(out + size, src, count); size += (count); } while (0)
    EMIT("KPK1", 4);
    buffer[0] = (uint8_t)e->trackCount; EMIT(buffer, 1);
    for (int m = 0; m < MACROS; m++) { put_f32(buffer, e->macro[m]); EMIT(buffer, 4); }
    for (int t = 0; t < e->trackCount; t++) {
        const KitTrack* k = &e->tracks[t];
        const char* machine = g_machines[k->machine].name;
        buffer[0] = (uint8_t)k->note; buffer[1] = (uint8_t)k->slot; buffer[2] = (uint8_t)k->choke;
        buffer[3] = (uint8_t)((k->chromatic ? 1 : 0) | (k->muted ? 2 : 0));
        put_f32(buffer + 4, k->gain); put_f32(buffer + 8, k->pan);
        for (int p = 0; p < PARAMS; p++) put_f32(buffer + 12 + 4 * p, k->param[p]);
        EMIT(buffer, 12 + 4 * PARAMS);
        buffer[0] = (uint8_t)strlen(k->name); EMIT(buffer, 1); EMIT(k->name, buffer[0]);
        buffer[0] = (uint8_t)strlen(machine); EMIT(buffer, 1); EMIT(machine, buffer[0]);
    }
#undef EMIT
    return size;
}

EXPORT int kp_save_package(Engine* e, uint8_t* dst, int capacity, int* length) {
    if (!e) return KP_INVALID_ARG;
    LOCK;
    int size = write_package(e, NULL), r;
    uint8_t* bytes = malloc(size);
    if (!bytes) r = fail(e, KP_ALLOC, "out of memory");
    else { write_package(e, bytes); r = copy_out(e, dst, capacity, length, bytes, size); free(bytes); }
    UNLOCK;
    return r;
}

/* Reads a whole package, then replaces the kit and macros with it: queued hits are flushed, sounding
 * ones stop and the kit generation moves on. A malformed package changes nothing. */
EXPORT int kp_load_package(Engine* e, const uint8_t* src, int length) {
    if (!e) return KP_INVALID_ARG;
    LOCK;
    KitTrack tracks[MAX_TRACKS]; float macro[MACROS]; int count = 0, at = 0, ok = src && length >= 9 && !memcmp(src, "KPK1", 4);
#define NEED(count) (ok = ok && at + (count) <= length)
    if (ok) { count = src[4]; at = 5; ok = count <= MAX_TRACKS; }
    if (NEED(4 * MACROS)) for (int m = 0; m < MACROS; m++, at += 4) { macro[m] = get_f32(src + at); ok = ok && isfinite(macro[m]); }
    for (int t = 0; ok && t < count; t++) {
        KitTrack* k = &tracks[t]; memset(k, 0, sizeof *k);
        if (!NEED(12 + 4 * PARAMS + 1)) break;
        k->note = src[at]; k->slot = src[at + 1]; k->choke = src[at + 2];
        k->chromatic = src[at + 3] & 1; k->muted = (src[at + 3] >> 1) & 1;
        k->gain = get_f32(src + at + 4); k->pan = get_f32(src + at + 8);
        for (int p = 0; p < PARAMS; p++) { k->param[p] = get_f32(src + at + 12 + 4 * p); ok = ok && isfinite(k->param[p]); }
        ok = ok && isfinite(k->gain) && isfinite(k->pan);
        at += 12 + 4 * PARAMS;
        int nameLength = src[at++];
        if (!NEED(nameLength + 1) || nameLength >= (int)sizeof k->name) { ok = 0; break; }
        memcpy(k->name, src + at, nameLength); at += nameLength;
        int machineLength = src[at++];
        if (!NEED(machineLength)) break;
        k->machine = -1;
        for (int m = 0; m < MACHINE_COUNT; m++)
            if ((int)strlen(g_machines[m].name) == machineLength && !memcmp(g_machines[m].name, src + at, machineLength)) k->machine = m;
        ok = ok && k->machine >= 0; at += machineLength;
    }
#undef NEED
    int r = KP_OK;
    if (!ok || at != length) r = fail(e, KP_INVALID_ARG, "not a Kiwipulse stand-in package (%d bytes)", length);
    else {
        memcpy(e->tracks, tracks, sizeof(KitTrack) * count); e->trackCount = count;
        for (int m = 0; m < MACROS; m++) e->macro[m] = clampf(macro[m], 0, 1);
        e->stats.Flushed += e->queued; e->queued = 0;
        memset(e->voices, 0, sizeof e->voices);
        e->generation++;
    }
    UNLOCK;
    return r;
}

/* ---- editor: the stand-in has none ---- */

EXPORT int kp_editor_create(Engine* e, void* parent, int focusTrack, void** view) {
    (void)parent; (void)focusTrack;
    if (view) *view = NULL;
    if (!e) return KP_INVALID_ARG;
    LOCK; int r = fail(e, KP_UNSUPPORTED, "this engine has no editor"); UNLOCK;
    return r;
}
/* The size the managed null session reports, so layout code has something to size with. */
EXPORT void kp_editor_preferred_size(int* width, int* height) { if (width) *width = 800; if (height) *height = 600; }
EXPORT void kp_editor_destroy(void* view) { (void)view; }
EXPORT void kp_editor_set_bounds(void* view, int x, int y, int width, int height) { (void)view; (void)x; (void)y; (void)width; (void)height; }
EXPORT void kp_editor_idle(void* view) { (void)view; }
EXPORT void kp_editor_prewarm(void) {}
EXPORT void kp_editor_shutdown(void) {}
