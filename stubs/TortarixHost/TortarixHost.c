/*
 * TortarixHost stand-in: a plain replacement for the native audio host libTortarixHost.so that
 * Tortarix.Native.NativeHost imports. It is not the real renderer: it opens no audio device and
 * loads no plug-in code. It keeps ids, tracks, held notes, loaded samples and clips, plug-in state
 * and settings as the calls describe them; renders offline (and on a clock thread standing in for
 * the device) by mixing one plain sine voice per sounding note with the WAV data of playing samples
 * and clips; computes meters and spectra from what it renders; lists one output device; reads MIDI
 * input from raw MIDI ports or the file TORTARIX_MIDI_INPUT names; and scans a .vst3 file or
 * bundle by reading its name and path only.
 *
 * Every export takes the one mutex, so calls from the UI, the scheduler, thread-pool continuations
 * and the clock thread may overlap. Returned strings and states are malloc'd; the caller frees them
 * with KS_FreeString / KS_FreeState.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <dlfcn.h>
#include <fcntl.h>
#include <glob.h>
#include <libgen.h>
#include <limits.h>
#include <math.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

/* The device rate the stand-in reports and its clock thread renders at. */
#define DEVICE_RATE 48000.0
#define DEVICE_NAME "Stand-in output (no audio device)"
#define EFFECT_FIELDS (20 * 16)
#define COMPRESSOR_REDUCTION 13 /* Compressor (slot 0) field 13: gain-reduction readback */
#define SPECTRUM_SIZE 2048
#define ENGINE_BLOCK 1024
/* Pitch bend range of the sine voices: +-2 semitones over -8192..8191. */
#define BEND_SEMITONES 2.0
#define PI 3.14159265358979323846

/* ---- structs shared with managed code (layouts fixed by the callers) ---- */
typedef struct { int PitchKeyCenter; float Velocity, Pan, Volume; int SampleOffset, SampleEnd; float TuneCents, Width, GlideFromSemitones; } SampleMix;
typedef struct { float ReleaseSeconds, HoldSeconds, ReleaseShape; } SampleEnvelope;
typedef struct { int Mode, Start, End; } SampleLoop;
typedef struct { int Type; float CutoffHz, ResonanceDb; int Type2; float CutoffHz2, ResonanceDb2; } SampleFilter;
typedef struct { float Freq, Bw, Gain; } EqBand;
typedef struct { EqBand Band1, Band2, Band3; } SampleEq;
typedef struct { float GateThresholdDb, CompThresholdDb, Ratio, AttackMs, ReleaseMs, KneeDb; } ClipDynamicsParams;
typedef struct {
    float Gain, FadeInMs; int Curve, Reversed, InvertPolarity; float PitchRatio; int EndFrames;
    SampleFilter Filter; SampleEq Eq; ClipDynamicsParams Dynamics;
} ClipPlayParams;
/* Meter values are linear amplitude, 0..1 for a full-scale signal. */
typedef struct { float PeakL, PeakR, RmsL, RmsR; } NativeMeter;
typedef struct { int TrackId, IsNoteOn, Note; float Velocity; } NativeGeneratedMidi;
typedef struct { char Title[128]; int Note; } PluginKeyswitchNative;
typedef void (*MidiNoteCallback)(int note, float velocity, int isNoteOn, void* ud);
typedef void (*MidiCCCallback)(int controller, int value, void* ud);
typedef int (*KpProcessFn)(void* engine, float* l, float* r, int n, const void* transport);
/* KiwiSynth renders into an interleaved buffer: channels floats per frame (the stand-in of
 * libKiwisynthCAPI.so reads the same layout). */
typedef void (*KwPrepareFn)(void* engine, double rate, int maxBlock);
typedef void (*KwProcessFn)(void* engine, void* out, int channels, int n);

/* ---- state ---- */
enum { KIND_PLAIN, KIND_SYNTH, KIND_PLUGIN, KIND_KIWISYNTH, KIND_KIWIPULSE };

typedef struct {
    int id, kind;
    float gain, pan, expression, sampleBend;
    int bend, cc[128], sidechain, order[20], orderCount;
    float fx[EFFECT_FIELDS], amp[16], drum[11][2];
    char* path;
    unsigned char* state; int stateSize;
    void* engine; KpProcessFn process; void* transport; int playheadOffset;
    NativeMeter meter;
    float ring[SPECTRUM_SIZE]; int ringPos;
} Channel;

typedef struct { char* path; float* l; float* r; int frames; double rate; } Wav;

typedef struct { int track, note; float velocity, env; double phase; long remaining; int releasing; } SineVoice;

typedef struct {
    int track, sample, note, loopMode, loopStart, loopEnd, start, end, releasing, done;
    double pos, ratio; float glide, glideStep, gain, pan, width, releaseSeconds, releaseShape;
    long relTotal, relLeft;
} SampleVoice;

typedef struct {
    int track, clip, first, last, reversed, invert, curve, stopCurve, done;
    double pos; float ratio, gain; long fadeTotal, fadePos, stopTotal, stopLeft;
} ClipVoice;

#define LIST(T) struct { T* items; int count, cap; }
static LIST(Channel*) g_channels;
static LIST(Wav*) g_samples, g_clips;
static LIST(SineVoice) g_sines;
static LIST(SampleVoice) g_sampleVoices;
static LIST(ClipVoice) g_clipVoices;
#define PUSH(list, value) do { if ((list).count == (list).cap) { (list).cap = (list).cap ? (list).cap * 2 : 16; \
    (list).items = realloc((list).items, sizeof(*(list).items) * (list).cap); } (list).items[(list).count++] = (value); } while (0)

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static int g_initialized, g_nextTrack = 1, g_offline, g_meteringEnabled, g_generatedCapture, g_capturing;
static double g_rate = DEVICE_RATE, g_bpm = 120.0;
static int64_t g_frames;
static float g_masterFx[EFFECT_FIELDS], g_masterRing[SPECTRUM_SIZE];
static int g_masterRingPos, g_masterOrder[20], g_masterOrderCount, g_masterSidechain = -1;
static NativeMeter g_masterMeter;
static MidiNoteCallback g_noteCallback; static MidiCCCallback g_ccCallback; static void *g_noteUd, *g_ccUd;
static float *g_scratchL, *g_scratchR, *g_engineL, *g_engineR; static int g_scratchSize;
static pthread_t g_clockThread; static volatile int g_clockRunning;
static KwPrepareFn g_kwPrepare; static KwProcessFn g_kwProcess; static int g_kwResolved;

#define LOCK pthread_mutex_lock(&g_lock)
#define UNLOCK pthread_mutex_unlock(&g_lock)

static char* dup_string(const char* s) { return strdup(s ? s : ""); }

static Channel* find_channel(int id) {
    for (int i = 0; i < g_channels.count; i++) if (g_channels.items[i]->id == id) return g_channels.items[i];
    return NULL;
}

static Channel* new_channel(int id, int kind) {
    Channel* c = calloc(1, sizeof(Channel));
    c->id = id; c->kind = kind; c->gain = 1; c->expression = 1; c->sampleBend = 1; c->sidechain = -1;
    PUSH(g_channels, c);
    return c;
}

/* Track-addressed calls create the channel of an unknown positive id (SFZ and clip tracks are
 * numbered by the app itself, from 10001). */
static Channel* channel(int id) {
    if (id <= 0) return NULL;
    Channel* c = find_channel(id);
    return c ? c : new_channel(id, KIND_PLAIN);
}

static void remove_channel(int id) {
    for (int i = 0; i < g_channels.count; i++) {
        Channel* c = g_channels.items[i];
        if (c->id != id) continue;
        free(c->path); free(c->state); free(c);
        g_channels.items[i] = g_channels.items[--g_channels.count];
        break;
    }
    for (int i = g_sines.count - 1; i >= 0; i--) if (g_sines.items[i].track == id) g_sines.items[i] = g_sines.items[--g_sines.count];
    for (int i = 0; i < g_sampleVoices.count; i++) if (g_sampleVoices.items[i].track == id) g_sampleVoices.items[i].done = 1;
    for (int i = 0; i < g_clipVoices.count; i++) if (g_clipVoices.items[i].track == id) g_clipVoices.items[i].done = 1;
}

static int next_track_id(void) { return g_nextTrack++; }

/* ---- WAV files: PCM 16/24/32-bit and float 32-bit, mono or stereo (further channels dropped) ---- */
static uint32_t le32(const unsigned char* p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }
static uint16_t le16(const unsigned char* p) { return (uint16_t)(p[0] | p[1] << 8); }

static Wav* load_wav(const char* path) {
    FILE* f = fopen(path, "rb");
    if (!f) return NULL;
    fseek(f, 0, SEEK_END); long size = ftell(f); fseek(f, 0, SEEK_SET);
    unsigned char* buf = size > 12 ? malloc(size) : NULL;
    int ok = buf && fread(buf, 1, size, f) == (size_t)size && !memcmp(buf, "RIFF", 4) && !memcmp(buf + 8, "WAVE", 4);
    fclose(f);
    int format = 0, channels = 0, bits = 0; uint32_t rate = 0; const unsigned char* data = NULL; uint32_t dataSize = 0;
    for (long p = 12; ok && p + 8 <= size;) {
        uint32_t len = le32(buf + p + 4);
        if (!memcmp(buf + p, "fmt ", 4) && len >= 16) {
            format = le16(buf + p + 8); channels = le16(buf + p + 10); rate = le32(buf + p + 12); bits = le16(buf + p + 22);
            if (format == 0xFFFE && len >= 26) format = le16(buf + p + 32); /* extensible: sub-format */
        } else if (!memcmp(buf + p, "data", 4)) {
            data = buf + p + 8; dataSize = len > size - p - 8 ? (uint32_t)(size - p - 8) : len;
        }
        p += 8 + len + (len & 1);
    }
    int bytes = bits / 8;
    if (!ok || !data || channels < 1 || rate == 0 || !((format == 1 && (bits == 16 || bits == 24 || bits == 32)) || (format == 3 && bits == 32))) {
        free(buf); return NULL;
    }
    Wav* w = calloc(1, sizeof(Wav));
    w->frames = (int)(dataSize / (bytes * channels)); w->rate = rate; w->path = dup_string(path);
    w->l = malloc(sizeof(float) * (w->frames + 1)); w->r = malloc(sizeof(float) * (w->frames + 1));
    for (int i = 0; i < w->frames; i++)
        for (int c = 0; c < 2; c++) {
            const unsigned char* s = data + (size_t)(i * channels + (c < channels ? c : 0)) * bytes;
            float v;
            if (format == 3) memcpy(&v, s, 4);
            else if (bits == 16) v = (int16_t)le16(s) / 32768.0f;
            else if (bits == 24) v = ((int32_t)((uint32_t)s[0] << 8 | (uint32_t)s[1] << 16 | (uint32_t)s[2] << 24) >> 8) / 8388608.0f;
            else v = (int32_t)le32(s) / 2147483648.0f;
            (c ? w->r : w->l)[i] = v;
        }
    w->l[w->frames] = w->frames ? w->l[w->frames - 1] : 0; w->r[w->frames] = w->frames ? w->r[w->frames - 1] : 0;
    free(buf);
    return w;
}

static void free_wavs(void* list, int count) {
    Wav** items = list;
    for (int i = 0; i < count; i++) { free(items[i]->path); free(items[i]->l); free(items[i]->r); free(items[i]); }
}

/* Linear interpolation between frames; positions past the data read the last frame. */
static void read_frame(const Wav* w, double pos, float* l, float* r) {
    if (pos < 0) pos = 0;
    int i = (int)pos; double f = pos - i;
    if (i >= w->frames) { *l = *r = 0; return; }
    *l = (float)(w->l[i] * (1 - f) + w->l[i + 1] * f);
    *r = (float)(w->r[i] * (1 - f) + w->r[i + 1] * f);
}

/* 0 linear, 1 equal-power, 2 exponential (t squared). */
static float curve_gain(int curve, double t) {
    if (t <= 0) return 0;
    if (t >= 1) return 1;
    return curve == 1 ? (float)sin(t * PI / 2) : curve == 2 ? (float)(t * t) : (float)t;
}

/* Balance pan: the far side is turned down, the near side stays at unity. */
static void pan_gains(float pan, float* gl, float* gr) {
    *gl = pan > 0 ? 1 - pan : 1; *gr = pan < 0 ? 1 + pan : 1;
}

/* ---- rendering ---- */
static void render_sines(Channel* c, float* l, float* r, int n) {
    double bendRatio = pow(2.0, c->bend / 8192.0 * BEND_SEMITONES / 12.0);
    float attack = (float)(1.0 / (0.005 * g_rate)), release = (float)(1.0 / (0.03 * g_rate));
    for (int v = 0; v < g_sines.count; v++) {
        SineVoice* s = &g_sines.items[v];
        if (s->track != c->id) continue;
        double step = 440.0 * pow(2.0, (s->note - 69) / 12.0) * bendRatio / g_rate;
        for (int i = 0; i < n; i++) {
            if (s->remaining > 0 && --s->remaining == 0) s->releasing = 1;
            s->env = s->releasing ? s->env - release : (s->env + attack > 1 ? 1 : s->env + attack);
            if (s->env <= 0) { s->env = 0; break; }
            float x = (float)(0.2 * s->velocity * s->env * sin(2 * PI * s->phase));
            s->phase += step; if (s->phase >= 1) s->phase -= 1;
            l[i] += x; r[i] += x;
        }
    }
    for (int v = g_sines.count - 1; v >= 0; v--)
        if (g_sines.items[v].track == c->id && g_sines.items[v].releasing && g_sines.items[v].env <= 0)
            g_sines.items[v] = g_sines.items[--g_sines.count];
}

/* ReleaseShape 0 is a linear fade, 100 a quarter sine; values between blend the two. */
static float release_gain(const SampleVoice* v) {
    double t = v->relTotal > 0 ? (double)v->relLeft / v->relTotal : 0, shape = v->releaseShape / 100.0;
    return (float)((1 - shape) * t + shape * sin(t * PI / 2));
}

/* The sample's filter, EQ and hold are kept by the caller's values only; the stand-in plays the
 * sample unfiltered. */
static void render_samples(Channel* c, float* l, float* r, int n) {
    for (int k = 0; k < g_sampleVoices.count; k++) {
        SampleVoice* v = &g_sampleVoices.items[k];
        if (v->track != c->id || v->done || v->sample < 1 || v->sample > g_samples.count) continue;
        const Wav* w = g_samples.items[v->sample - 1];
        double step = v->ratio * c->sampleBend * pow(2.0, v->glide / 12.0) * w->rate / g_rate;
        float gl, gr; pan_gains(v->pan, &gl, &gr);
        float gain = v->gain * c->expression, width = v->width / 100.0f;
        for (int i = 0; i < n && !v->done; i++) {
            int looping = (v->loopMode == 1 || (v->loopMode == 2 && !v->releasing)) && v->loopEnd > v->loopStart;
            if (looping && v->pos >= v->loopEnd) v->pos -= v->loopEnd - v->loopStart;
            if (v->pos >= v->end) { v->done = 1; break; }
            float a, b; read_frame(w, v->pos, &a, &b);
            float mid = (a + b) / 2, side = (a - b) / 2 * width, env = v->releasing ? release_gain(v) : 1;
            l[i] += (mid + side) * gain * gl * env; r[i] += (mid - side) * gain * gr * env;
            v->pos += step;
            if (v->releasing && --v->relLeft <= 0) v->done = 1;
        }
        if (v->glide != 0) {
            float moved = v->glideStep * n;
            v->glide = fabsf(v->glide) <= fabsf(moved) ? 0 : v->glide - moved;
        }
    }
}

/* The clip's filter, EQ and dynamics are kept by the caller's values only; the stand-in plays the
 * clip unprocessed apart from gain, fades, polarity, direction, trim and pitch. */
static void render_clips(Channel* c, float* l, float* r, int n) {
    for (int k = 0; k < g_clipVoices.count; k++) {
        ClipVoice* v = &g_clipVoices.items[k];
        if (v->track != c->id || v->done || v->clip < 1 || v->clip > g_clips.count) continue;
        const Wav* w = g_clips.items[v->clip - 1];
        double step = v->ratio * w->rate / g_rate * (v->reversed ? -1 : 1);
        for (int i = 0; i < n; i++) {
            if (v->pos < v->first || v->pos >= v->last) { v->done = 1; break; }
            float a, b; read_frame(w, v->pos, &a, &b);
            float g = v->gain * (v->invert ? -1 : 1);
            if (v->fadePos < v->fadeTotal) g *= curve_gain(v->curve, (double)v->fadePos++ / v->fadeTotal);
            if (v->stopTotal > 0) { g *= curve_gain(v->stopCurve, (double)v->stopLeft / v->stopTotal); if (--v->stopLeft <= 0) v->done = 1; }
            l[i] += a * g; r[i] += b * g;
            v->pos += step;
        }
    }
}

static void ensure_scratch(int n) {
    if (n <= g_scratchSize) return;
    g_scratchSize = n;
    g_scratchL = realloc(g_scratchL, sizeof(float) * n); g_scratchR = realloc(g_scratchR, sizeof(float) * n);
    g_engineL = realloc(g_engineL, sizeof(float) * 2 * (n > ENGINE_BLOCK ? n : ENGINE_BLOCK));
    g_engineR = realloc(g_engineR, sizeof(float) * (n > ENGINE_BLOCK ? n : ENGINE_BLOCK));
}

/* Registered engines render in chunks of at most ENGINE_BLOCK frames. */
static void render_engine(Channel* c, float* l, float* r, int n) {
    for (int done = 0; done < n;) {
        int chunk = n - done > ENGINE_BLOCK ? ENGINE_BLOCK : n - done;
        if (c->kind == KIND_KIWIPULSE && c->process) {
            memset(g_engineL, 0, sizeof(float) * chunk); memset(g_engineR, 0, sizeof(float) * chunk);
            *(int64_t*)((char*)c->transport + c->playheadOffset) = g_frames + done;
            c->process(c->engine, g_engineL, g_engineR, chunk, c->transport);
            for (int i = 0; i < chunk; i++) { l[done + i] += g_engineL[i]; r[done + i] += g_engineR[i]; }
        } else if (c->kind == KIND_KIWISYNTH && g_kwProcess) {
            memset(g_engineL, 0, sizeof(float) * 2 * chunk);
            g_kwProcess(c->engine, g_engineL, 2, chunk);
            for (int i = 0; i < chunk; i++) { l[done + i] += g_engineL[2 * i]; r[done + i] += g_engineL[2 * i + 1]; }
        }
        done += chunk;
    }
}

static void measure(NativeMeter* m, float* ring, int* ringPos, const float* l, const float* r, int n) {
    float pl = 0, pr = 0; double sl = 0, sr = 0;
    for (int i = 0; i < n; i++) {
        pl = fmaxf(pl, fabsf(l[i])); pr = fmaxf(pr, fabsf(r[i]));
        sl += l[i] * l[i]; sr += r[i] * r[i];
        ring[*ringPos] = (l[i] + r[i]) / 2; *ringPos = (*ringPos + 1) % SPECTRUM_SIZE;
    }
    if (n > 0) { m->PeakL = pl; m->PeakR = pr; m->RmsL = (float)sqrt(sl / n); m->RmsR = (float)sqrt(sr / n); }
}

/* The master mix of the next n frames: every channel's voices and engine, with its gain and pan. */
static void mix(float* outL, float* outR, int n) {
    ensure_scratch(n);
    memset(outL, 0, sizeof(float) * n); memset(outR, 0, sizeof(float) * n);
    for (int k = 0; k < g_channels.count; k++) {
        Channel* c = g_channels.items[k];
        float* l = g_scratchL; float* r = g_scratchR;
        memset(l, 0, sizeof(float) * n); memset(r, 0, sizeof(float) * n);
        render_sines(c, l, r, n); render_samples(c, l, r, n); render_clips(c, l, r, n); render_engine(c, l, r, n);
        float gl, gr; pan_gains(c->pan, &gl, &gr);
        for (int i = 0; i < n; i++) { l[i] *= c->gain * gl; r[i] *= c->gain * gr; outL[i] += l[i]; outR[i] += r[i]; }
        measure(&c->meter, c->ring, &c->ringPos, l, r, n);
    }
    for (int i = g_sampleVoices.count - 1; i >= 0; i--) if (g_sampleVoices.items[i].done) g_sampleVoices.items[i] = g_sampleVoices.items[--g_sampleVoices.count];
    for (int i = g_clipVoices.count - 1; i >= 0; i--) if (g_clipVoices.items[i].done) g_clipVoices.items[i] = g_clipVoices.items[--g_clipVoices.count];
    measure(&g_masterMeter, g_masterRing, &g_masterRingPos, outL, outR, n);
    g_frames += n;
}

/* The clock thread stands in for the device: it renders at the device rate into a discarded
 * buffer, so meters move, timed notes end and the frame clock runs. It pauses while an offline
 * render is open. */
static void* clock_thread(void* unused) {
    (void)unused;
    struct timespec last, now; clock_gettime(CLOCK_MONOTONIC, &last);
    static float discardL[512], discardR[512];
    while (g_clockRunning) {
        usleep(10000);
        clock_gettime(CLOCK_MONOTONIC, &now);
        LOCK;
        double due = ((now.tv_sec - last.tv_sec) + (now.tv_nsec - last.tv_nsec) / 1e9) * g_rate;
        if (due > g_rate / 4) due = g_rate / 4;
        for (int todo = g_offline ? 0 : (int)due; todo > 0; todo -= 512) mix(discardL, discardR, todo > 512 ? 512 : todo);
        last = now;
        UNLOCK;
    }
    return NULL;
}

/* ---- spectra: Hann-windowed FFT of the last SPECTRUM_SIZE frames, summed into log bands ---- */
static void fft(float* re, float* im, int n) {
    for (int i = 1, j = 0; i < n; i++) {
        int bit = n >> 1;
        for (; j & bit; bit >>= 1) j ^= bit;
        j ^= bit;
        if (i < j) { float t = re[i]; re[i] = re[j]; re[j] = t; t = im[i]; im[i] = im[j]; im[j] = t; }
    }
    for (int len = 2; len <= n; len <<= 1) {
        double a = -2 * PI / len;
        for (int i = 0; i < n; i += len)
            for (int k = 0; k < len / 2; k++) {
                float wr = (float)cos(a * k), wi = (float)sin(a * k);
                float xr = re[i + k + len / 2] * wr - im[i + k + len / 2] * wi, xi = re[i + k + len / 2] * wi + im[i + k + len / 2] * wr;
                re[i + k + len / 2] = re[i + k] - xr; im[i + k + len / 2] = im[i + k] - xi;
                re[i + k] += xr; im[i + k] += xi;
            }
    }
}

/* n bands log-spaced over 20 Hz..20 kHz; each value is (dBFS + 100) / 100, clamped to 0..1. */
static void spectrum(const float* ring, int pos, float* bins, int n) {
    static float re[SPECTRUM_SIZE], im[SPECTRUM_SIZE];
    double wsum = 0;
    for (int i = 0; i < SPECTRUM_SIZE; i++) {
        double w = 0.5 - 0.5 * cos(2 * PI * i / (SPECTRUM_SIZE - 1));
        re[i] = (float)(ring[(pos + i) % SPECTRUM_SIZE] * w); im[i] = 0; wsum += w;
    }
    fft(re, im, SPECTRUM_SIZE);
    for (int b = 0; b < n; b++) {
        int k0 = (int)(20 * pow(1000.0, (double)b / n) * SPECTRUM_SIZE / g_rate);
        int k1 = (int)ceil(20 * pow(1000.0, (double)(b + 1) / n) * SPECTRUM_SIZE / g_rate);
        if (k0 < 1) k0 = 1;
        if (k1 > SPECTRUM_SIZE / 2) k1 = SPECTRUM_SIZE / 2;
        if (k1 <= k0) k1 = k0 + 1;
        double power = 0;
        for (int k = k0; k < k1 && k < SPECTRUM_SIZE / 2; k++) power += re[k] * re[k] + im[k] * im[k];
        double db = 20 * log10(2 * sqrt(power / 1.5) / wsum + 1e-12);
        double v = (db + 100) / 100;
        bins[b] = (float)(v < 0 ? 0 : v > 1 ? 1 : v);
    }
}

/* ---- KiwiSynth engines: rendered through libKiwisynthCAPI.so found beside this library ---- */
static void resolve_kiwisynth(void) {
    if (g_kwResolved) return;
    g_kwResolved = 1;
    Dl_info info; char path[PATH_MAX];
    if (!dladdr((void*)&resolve_kiwisynth, &info) || !info.dli_fname) return;
    snprintf(path, sizeof path, "%s", info.dli_fname);
    char file[PATH_MAX]; snprintf(file, sizeof file, "%s/libKiwisynthCAPI.so", dirname(path));
    void* lib = dlopen(file, RTLD_NOW | RTLD_LOCAL);
    if (!lib) return; /* absent: KiwiSynth tracks render silence */
    g_kwPrepare = (KwPrepareFn)dlsym(lib, "kw_engine_prepare");
    g_kwProcess = (KwProcessFn)dlsym(lib, "kw_engine_process_block");
    if (!g_kwPrepare || !g_kwProcess) g_kwPrepare = NULL, g_kwProcess = NULL;
}

static void prepare_kiwisynths(void) {
    for (int i = 0; g_kwPrepare && i < g_channels.count; i++)
        if (g_channels.items[i]->kind == KIND_KIWISYNTH) g_kwPrepare(g_channels.items[i]->engine, g_rate, ENGINE_BLOCK);
}

/* ---- plug-in scanning: by name and path only ---- */
typedef struct { char* data; size_t len, cap; } Buf;
static void put(Buf* b, const char* s) {
    size_t n = strlen(s);
    if (b->len + n + 1 > b->cap) { b->cap = (b->len + n + 1) * 2; b->data = realloc(b->data, b->cap); }
    memcpy(b->data + b->len, s, n + 1); b->len += n;
}
static void put_json_string(Buf* b, const char* s) {
    put(b, "\"");
    for (char e[8]; *s; s++) {
        if (*s == '"' || *s == '\\') { e[0] = '\\'; e[1] = *s; e[2] = 0; }
        else if ((unsigned char)*s < 0x20) snprintf(e, sizeof e, "\\u%04x", *s);
        else { e[0] = *s; e[1] = 0; }
        put(b, e);
    }
    put(b, "\"");
}

static int ends_with_vst3(const char* name) {
    size_t n = strlen(name);
    return n > 5 && !strcasecmp(name + n - 5, ".vst3");
}

/* One entry. The name is the file or bundle name without ".vst3"; the uid is a hash of the
 * absolute path, so it is stable across scans. The stand-in reads no class information, so every
 * plug-in is listed as an instrument of category "Instrument" by vendor "Unknown". */
static int put_plugin(Buf* b, const char* path, const char* blocklist) {
    char abs[PATH_MAX];
    if (!realpath(path, abs)) return 0;
    if (blocklist) { Buf quoted = {0}; put_json_string(&quoted, abs); int blocked = strstr(blocklist, quoted.data) != NULL; free(quoted.data); if (blocked) return 0; }
    char copy[PATH_MAX]; snprintf(copy, sizeof copy, "%s", abs);
    char* name = basename(copy); if (ends_with_vst3(name)) name[strlen(name) - 5] = 0;
    uint64_t h1 = 1469598103934665603ULL, h2 = 1099511628211ULL * 31;
    for (const unsigned char* p = (const unsigned char*)abs; *p; p++) { h1 = (h1 ^ *p) * 1099511628211ULL; h2 = (h2 ^ *p) * 1099511628211ULL + 7; }
    char uid[40]; snprintf(uid, sizeof uid, "%016llX%016llX", (unsigned long long)h1, (unsigned long long)h2);
    put(b, b->len > 1 ? ",{\"name\":" : "{\"name\":"); put_json_string(b, name);
    put(b, ",\"vendor\":\"Unknown\",\"category\":\"Instrument\",\"path\":"); put_json_string(b, abs);
    put(b, ",\"uid\":\""); put(b, uid); put(b, "\",\"isInstrument\":true}");
    return 1;
}

static int compare_strings(const void* a, const void* b) { return strcmp(*(char* const*)a, *(char* const*)b); }

/* Every *.vst3 file or bundle under dir, in path order; a bundle is not searched inside. */
static void scan_directory(Buf* b, const char* dir, const char* blocklist) {
    DIR* d = opendir(dir);
    if (!d) return;
    LIST(char*) paths = {0};
    for (struct dirent* e; (e = readdir(d));) {
        if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
        char* p = malloc(strlen(dir) + strlen(e->d_name) + 2); sprintf(p, "%s/%s", dir, e->d_name);
        PUSH(paths, p);
    }
    closedir(d);
    qsort(paths.items, paths.count, sizeof(char*), compare_strings);
    for (int i = 0; i < paths.count; i++) {
        struct stat st;
        if (ends_with_vst3(paths.items[i])) put_plugin(b, paths.items[i], blocklist);
        else if (!stat(paths.items[i], &st) && S_ISDIR(st.st_mode)) scan_directory(b, paths.items[i], blocklist);
        free(paths.items[i]);
    }
    free(paths.items);
}

/* ======================================== exports ======================================== */

EXPORT int KS_Init(void) {
    LOCK;
    if (!g_initialized) {
        g_initialized = 1; g_rate = DEVICE_RATE; g_offline = 0;
        g_clockRunning = 1; pthread_create(&g_clockThread, NULL, clock_thread, NULL);
    }
    UNLOCK;
    return 1;
}

EXPORT void KS_CloseMidiInput(void);

EXPORT void KS_Shutdown(void) {
    KS_CloseMidiInput();
    LOCK;
    int running = g_initialized; g_initialized = 0; g_clockRunning = 0;
    UNLOCK;
    if (running) pthread_join(g_clockThread, NULL);
    LOCK;
    while (g_channels.count) remove_channel(g_channels.items[0]->id);
    free_wavs(g_samples.items, g_samples.count); free_wavs(g_clips.items, g_clips.count);
    g_samples.count = g_clips.count = g_sines.count = g_sampleVoices.count = g_clipVoices.count = 0;
    g_nextTrack = 1; g_frames = 0; g_offline = 0; g_rate = DEVICE_RATE; g_capturing = 0;
    g_noteCallback = NULL; g_ccCallback = NULL;
    UNLOCK;
}

/* The device rate (48 kHz), or the offline rate while an offline render is open. */
EXPORT double KS_GetHostSampleRate(void) { LOCK; double r = g_rate; UNLOCK; return r; }
EXPORT void KS_SetTempo(double bpm) { LOCK; g_bpm = bpm; UNLOCK; }
EXPORT void KS_FreeString(char* s) { free(s); }
EXPORT char* KS_GetOutputDevices(void) { return dup_string(DEVICE_NAME); }
EXPORT char* KS_GetCurrentOutputDevice(void) { return dup_string(DEVICE_NAME); }
EXPORT int KS_SetOutputDevice(const char* name) { return name && !strcmp(name, DEVICE_NAME); }
EXPORT void KS_RestartAudioDevice(void) {}

EXPORT int KS_BeginOfflineRender(double rate, int block) {
    (void)block;
    LOCK; g_offline = 1; if (rate > 0) g_rate = rate; prepare_kiwisynths(); UNLOCK;
    return 1;
}
EXPORT int KS_RenderBlock(float* l, float* r, int n) { LOCK; if (n > 0) mix(l, r, n); UNLOCK; return 1; }
EXPORT void KS_EndOfflineRender(void) { LOCK; g_offline = 0; g_rate = DEVICE_RATE; prepare_kiwisynths(); UNLOCK; }

/* -- instruments -- */
EXPORT int KS_CreateSynth(const char* name) {
    (void)name;
    LOCK; int id = next_track_id(); new_channel(id, KIND_SYNTH); UNLOCK;
    return id;
}
EXPORT void KS_DestroySynth(int track) { LOCK; remove_channel(track); UNLOCK; }
EXPORT void KS_SetDrumParam(int track, int slot, int param, float v) {
    LOCK; Channel* c = channel(track); if (c && slot >= 0 && slot < 11 && param >= 0 && param < 2) c->drum[slot][param] = v; UNLOCK;
}

EXPORT int KS_RegisterKiwiSynth(void* engine) {
    if (!engine) return 0; /* the start-up probe registers nothing */
    LOCK;
    resolve_kiwisynth();
    int id = next_track_id();
    new_channel(id, KIND_KIWISYNTH)->engine = engine;
    if (g_kwPrepare) g_kwPrepare(engine, g_rate, ENGINE_BLOCK);
    UNLOCK;
    return id;
}
EXPORT void KS_UnregisterKiwiSynth(int track) { LOCK; remove_channel(track); UNLOCK; }

EXPORT int KS_RegisterKiwipulse(void* engine, void* process, void* transport, int playheadOffset) {
    if (!engine || !transport) return -1;
    LOCK;
    int id = next_track_id();
    Channel* c = new_channel(id, KIND_KIWIPULSE);
    c->engine = engine; c->process = (KpProcessFn)process; c->transport = transport; c->playheadOffset = playheadOffset;
    UNLOCK;
    return id;
}
EXPORT void KS_UnregisterKiwipulse(int track) { LOCK; remove_channel(track); UNLOCK; }
EXPORT int64_t KS_GetKiwipulseFrameClock(void) { LOCK; int64_t f = g_frames; UNLOCK; return f; }

/* A .vst3 file or bundle directory that exists gets a track; no plug-in code is loaded. */
EXPORT int KS_LoadPlugin(const char* path) {
    struct stat st;
    if (!path || stat(path, &st)) return -1;
    LOCK; int id = next_track_id(); new_channel(id, KIND_PLUGIN)->path = dup_string(path); UNLOCK;
    return id;
}
EXPORT void KS_UnloadPlugin(int track) { LOCK; remove_channel(track); UNLOCK; }

EXPORT void* KS_GetPluginState(int track, int* size) {
    LOCK;
    Channel* c = find_channel(track); void* copy = NULL;
    if (c && c->stateSize > 0) { copy = malloc(c->stateSize); memcpy(copy, c->state, c->stateSize); }
    if (size) *size = copy ? c->stateSize : 0;
    UNLOCK;
    return copy;
}
EXPORT void KS_FreeState(void* p) { free(p); }
EXPORT int KS_SetPluginState(int track, const void* data, int size) {
    LOCK;
    Channel* c = find_channel(track);
    if (c) { free(c->state); c->state = size > 0 ? malloc(size) : NULL; if (c->state) memcpy(c->state, data, size); c->stateSize = c->state ? size : 0; }
    UNLOCK;
    return c != NULL;
}
EXPORT char* KS_GetCurrentProgramName(int track) { (void)track; return NULL; }
EXPORT int KS_GetPluginKeyswitches(int track, PluginKeyswitchNative* out, int cap) { (void)track; (void)out; (void)cap; return 0; }
EXPORT void KS_ShowPluginUI(int track, void* owner) { (void)track; (void)owner; }
EXPORT void KS_SetTrackGain(int track, float gain) { LOCK; Channel* c = channel(track); if (c) c->gain = gain; UNLOCK; }
EXPORT void KS_SetTrackPan(int track, float pan) { LOCK; Channel* c = channel(track); if (c) c->pan = pan < -1 ? -1 : pan > 1 ? 1 : pan; UNLOCK; }

/* -- notes -- */
EXPORT void KS_NoteOn(int track, int note, float velocity, int durationSamples) {
    LOCK;
    if (channel(track)) {
        SineVoice v = { track, note, velocity, 0, 0, durationSamples > 0 ? durationSamples : 0, 0 };
        PUSH(g_sines, v);
    }
    UNLOCK;
}
EXPORT void KS_NoteOff(int track, int note) {
    LOCK;
    for (int i = 0; i < g_sines.count; i++) if (g_sines.items[i].track == track && g_sines.items[i].note == note) g_sines.items[i].releasing = 1;
    UNLOCK;
}
EXPORT void KS_SendCC(int track, int cc, int value) { LOCK; Channel* c = channel(track); if (c && cc >= 0 && cc < 128) c->cc[cc] = value; UNLOCK; }
EXPORT void KS_PitchBend(int track, int value) { LOCK; Channel* c = channel(track); if (c) c->bend = value; UNLOCK; }

/* -- samples -- */
EXPORT int KS_LoadSample(const char* path) {
    Wav* w = path ? load_wav(path) : NULL;
    if (!w) return -1;
    LOCK; PUSH(g_samples, w); int id = g_samples.count; UNLOCK;
    return id;
}

EXPORT void KS_PlaySample(int track, int sample, int note, const SampleMix* mixp, const SampleEnvelope* env,
                          const SampleLoop* loop, const SampleFilter* filter, const SampleEq* eq) {
    (void)filter; (void)eq;
    LOCK;
    if (channel(track) && sample >= 1 && sample <= g_samples.count && mixp) {
        const Wav* w = g_samples.items[sample - 1];
        SampleVoice v = {0};
        v.track = track; v.sample = sample; v.note = note;
        v.ratio = pow(2.0, (note - mixp->PitchKeyCenter) / 12.0 + mixp->TuneCents / 1200.0);
        v.gain = mixp->Volume * mixp->Velocity; v.pan = mixp->Pan; v.width = mixp->Width;
        v.start = mixp->SampleOffset > 0 ? mixp->SampleOffset : 0;
        /* SampleEnd -1 (or any value not past the start) plays to the end of the file. */
        v.end = mixp->SampleEnd > v.start && mixp->SampleEnd < w->frames ? mixp->SampleEnd + 1 : w->frames;
        v.pos = v.start;
        /* The glide runs from GlideFromSemitones to the note's pitch over 50 ms. */
        v.glide = mixp->GlideFromSemitones; v.glideStep = (float)(mixp->GlideFromSemitones / (0.05 * g_rate));
        if (loop) {
            v.loopMode = loop->Mode;
            v.loopStart = loop->Start >= 0 ? loop->Start : 0;
            v.loopEnd = loop->End >= 0 && loop->End < w->frames ? loop->End + 1 : w->frames;
        }
        if (env) { v.releaseSeconds = env->ReleaseSeconds; v.releaseShape = env->ReleaseShape; }
        PUSH(g_sampleVoices, v);
    }
    UNLOCK;
}

/* fade < 0: fast cut (2 ms); 0: the voice's own release; > 0: a fade of that many seconds.
 * One-shot voices play to their end unless cut. */
EXPORT void KS_StopSample(int track, int sample, int note, float fade) {
    LOCK;
    for (int i = 0; i < g_sampleVoices.count; i++) {
        SampleVoice* v = &g_sampleVoices.items[i];
        if (v->track != track || v->sample != sample || v->note != note || v->releasing || v->done) continue;
        if (v->loopMode == 3 && fade >= 0) continue;
        double seconds = fade < 0 ? 0.002 : fade == 0 ? v->releaseSeconds : fade;
        v->relTotal = v->relLeft = (long)(seconds * g_rate);
        if (v->relTotal <= 0) v->done = 1; else v->releasing = 1;
    }
    UNLOCK;
}
EXPORT void KS_StopAllSamples(void) { LOCK; g_sampleVoices.count = 0; UNLOCK; }
EXPORT void KS_SetSampleExpression(int track, float gain) { LOCK; Channel* c = channel(track); if (c) c->expression = gain; UNLOCK; }
EXPORT void KS_SetSamplePitchBend(int track, float ratio) { LOCK; Channel* c = channel(track); if (c) c->sampleBend = ratio; UNLOCK; }

/* -- clips -- */
static int find_clip(const char* path) {
    for (int i = 0; i < g_clips.count; i++) if (!strcmp(g_clips.items[i]->path, path)) return i + 1;
    return 0;
}

/* The same path gives the same clip id: the sequencer loads its clips on every schedule. */
EXPORT int KS_LoadClip(const char* path) {
    if (!path) return -1;
    LOCK; int id = find_clip(path); UNLOCK;
    if (id) return id;
    Wav* w = load_wav(path);
    if (!w) return -1;
    LOCK;
    if (!(id = find_clip(path))) { PUSH(g_clips, w); id = g_clips.count; w = NULL; }
    UNLOCK;
    if (w) free_wavs(&w, 1);
    return id;
}

/* EndFrames: 0 plays through the end of the file, otherwise that many frames are cut from it. */
EXPORT void KS_PlayClip(int track, int clip, int offsetFrames, const ClipPlayParams* p) {
    LOCK;
    if (channel(track) && clip >= 1 && clip <= g_clips.count && p) {
        const Wav* w = g_clips.items[clip - 1];
        ClipVoice v = {0};
        v.track = track; v.clip = clip;
        v.first = offsetFrames > 0 ? offsetFrames : 0;
        v.last = w->frames - (p->EndFrames > 0 ? p->EndFrames : 0);
        v.reversed = p->Reversed != 0; v.invert = p->InvertPolarity != 0;
        v.pos = v.reversed ? v.last - 1 : v.first;
        v.ratio = p->PitchRatio > 0 ? p->PitchRatio : 1; v.gain = p->Gain;
        v.fadeTotal = (long)(p->FadeInMs / 1000.0 * g_rate); v.curve = p->Curve;
        if (v.last > v.first) PUSH(g_clipVoices, v);
    }
    UNLOCK;
}
EXPORT void KS_StopClip(int track, int clip, float fadeMs, int curve) {
    LOCK;
    for (int i = 0; i < g_clipVoices.count; i++) {
        ClipVoice* v = &g_clipVoices.items[i];
        if (v->track != track || v->clip != clip || v->done || v->stopTotal > 0) continue;
        v->stopTotal = v->stopLeft = (long)(fadeMs / 1000.0 * g_rate); v->stopCurve = curve;
        if (v->stopTotal <= 0) v->done = 1;
    }
    UNLOCK;
}
EXPORT void KS_StopAllClips(void) { LOCK; g_clipVoices.count = 0; UNLOCK; }

/* -- effects: a table of 20 slots x 16 fields per track and for the master; the stand-in keeps
 * the values and renders without effects -- */
EXPORT void KS_SetEffectParam(int track, int enc, float v) { LOCK; Channel* c = channel(track); if (c && enc >= 0 && enc < EFFECT_FIELDS) c->fx[enc] = v; UNLOCK; }
EXPORT float KS_GetEffectParam(int track, int enc) {
    if (enc == COMPRESSOR_REDUCTION) return 1; /* no gain reduction */
    LOCK; Channel* c = channel(track); float v = c && enc >= 0 && enc < EFFECT_FIELDS ? c->fx[enc] : 0; UNLOCK;
    return v;
}
EXPORT void KS_SetMasterEffectParam(int enc, float v) { LOCK; if (enc >= 0 && enc < EFFECT_FIELDS) g_masterFx[enc] = v; UNLOCK; }
EXPORT float KS_GetMasterEffectParam(int enc) {
    if (enc == COMPRESSOR_REDUCTION) return 1;
    LOCK; float v = enc >= 0 && enc < EFFECT_FIELDS ? g_masterFx[enc] : 0; UNLOCK;
    return v;
}
EXPORT void KS_SetEffectOrder(int track, const int* order, int count) {
    LOCK; Channel* c = channel(track);
    if (c) { c->orderCount = order && count > 0 ? (count > 20 ? 20 : count) : 0; if (c->orderCount) memcpy(c->order, order, sizeof(int) * c->orderCount); }
    UNLOCK;
}
EXPORT void KS_SetMasterEffectOrder(const int* order, int count) {
    LOCK;
    g_masterOrderCount = order && count > 0 ? (count > 20 ? 20 : count) : 0;
    if (g_masterOrderCount) memcpy(g_masterOrder, order, sizeof(int) * g_masterOrderCount);
    UNLOCK;
}
EXPORT void KS_SetSidechainSource(int consumer, int source) { LOCK; Channel* c = channel(consumer); if (c) c->sidechain = source; UNLOCK; }
EXPORT void KS_SetMasterSidechainSource(int source) { LOCK; g_masterSidechain = source; UNLOCK; }
EXPORT void KS_TriggerSidekick(int track) { (void)track; }
EXPORT float KS_GetAmpParam(int track, int i) { LOCK; Channel* c = channel(track); float v = c && i >= 0 && i < 16 ? c->amp[i] : 0; UNLOCK; return v; }
EXPORT void KS_SetAmpParam(int track, int i, float v) { LOCK; Channel* c = channel(track); if (c && i >= 0 && i < 16) c->amp[i] = v; UNLOCK; }
EXPORT int KS_LoadAmpModel(int track, const char* path) { (void)track; (void)path; return -1; }
EXPORT void KS_UnloadAmpModel(int track) { (void)track; }

/* -- mixer -- */
EXPORT void KS_SetMeteringEnabled(int enabled) { LOCK; g_meteringEnabled = enabled; UNLOCK; }
EXPORT int KS_GetTrackMeter(int track, NativeMeter* out) {
    LOCK; Channel* c = find_channel(track); if (c && out) *out = c->meter; UNLOCK;
    return c != NULL;
}
EXPORT void KS_GetMasterMeter(NativeMeter* out) { LOCK; if (out) *out = g_masterMeter; UNLOCK; }
EXPORT int KS_GetTrackSpectrum(int track, float* bins, int n) {
    LOCK; Channel* c = find_channel(track); if (c && bins && n > 0) spectrum(c->ring, c->ringPos, bins, n); UNLOCK;
    return c && n > 0 ? n : 0;
}
EXPORT void KS_GetMasterSpectrum(float* bins, int n) { LOCK; if (bins && n > 0) spectrum(g_masterRing, g_masterRingPos, bins, n); UNLOCK; }

/* -- MIDI input: the file or FIFO that TORTARIX_MIDI_INPUT names, then the machine's raw MIDI
 * ports (/dev/snd/midiC*D*); the open one is read as a stream of MIDI bytes on a reader thread,
 * and its note-ons, note-offs and controllers go to the callbacks. -- */
#define MAX_MIDI_INPUTS 16
static char g_midiPaths[MAX_MIDI_INPUTS][PATH_MAX]; static int g_midiCount;
static int g_midiFd = -1; static pthread_t g_midiThread; static volatile int g_midiRunning;

static void list_midi_inputs(void) {
    g_midiCount = 0;
    const char* named = getenv("TORTARIX_MIDI_INPUT");
    if (named && *named) snprintf(g_midiPaths[g_midiCount++], PATH_MAX, "%s", named);
    glob_t ports;
    if (glob("/dev/snd/midiC*D*", 0, NULL, &ports) == 0) {
        for (size_t i = 0; i < ports.gl_pathc && g_midiCount < MAX_MIDI_INPUTS; i++)
            snprintf(g_midiPaths[g_midiCount++], PATH_MAX, "%s", ports.gl_pathv[i]);
        globfree(&ports);
    }
}

EXPORT char* KS_GetMidiInputDevices(void) {
    list_midi_inputs();
    char names[MAX_MIDI_INPUTS * PATH_MAX] = "";
    for (int i = 0; i < g_midiCount; i++) {
        if (i) strcat(names, ";");
        strcat(names, g_midiPaths[i]);
    }
    return dup_string(names);
}

static void* midi_thread(void* unused) {
    (void)unused;
    unsigned char status = 0, data[2], b;
    int have = 0, need = 0;
    while (g_midiRunning) {
        struct pollfd pfd = { g_midiFd, POLLIN, 0 };
        if (poll(&pfd, 1, 50) <= 0) continue;
        /* A FIFO with no writer reads as end of file until one opens it again. */
        if (read(g_midiFd, &b, 1) != 1) { usleep(20000); continue; }
        if (b >= 0xF8) continue;                       /* real-time bytes interleave freely */
        if (b & 0x80) {                                /* a status byte; system messages are skipped */
            status = b < 0xF0 ? b : 0; have = 0;
            need = ((b & 0xF0) == 0xC0 || (b & 0xF0) == 0xD0) ? 1 : 2;
            continue;
        }
        if (!status) continue;
        data[have++] = b;                              /* running status keeps the last status */
        if (have < need) continue;
        have = 0;
        LOCK;
        MidiNoteCallback note = g_noteCallback; MidiCCCallback cc = g_ccCallback;
        void *noteUd = g_noteUd, *ccUd = g_ccUd;
        UNLOCK;
        int type = status & 0xF0;
        if ((type == 0x90 || type == 0x80) && note)
            note(data[0], data[1] / 127.0f, type == 0x90 && data[1] > 0, noteUd);
        else if (type == 0xB0 && cc)
            cc(data[0], data[1], ccUd);
    }
    return NULL;
}

EXPORT void KS_CloseMidiInput(void) {
    if (g_midiRunning) { g_midiRunning = 0; pthread_join(g_midiThread, NULL); }
    if (g_midiFd >= 0) { close(g_midiFd); g_midiFd = -1; }
    LOCK; g_noteCallback = NULL; g_ccCallback = NULL; UNLOCK;
}

EXPORT int KS_OpenMidiInput(int index, MidiNoteCallback cb, void* ud) {
    KS_CloseMidiInput();
    list_midi_inputs();
    if (index < 0 || index >= g_midiCount) return 0;
    g_midiFd = open(g_midiPaths[index], O_RDONLY | O_NONBLOCK);
    if (g_midiFd < 0) return 0;
    LOCK; g_noteCallback = cb; g_noteUd = ud; UNLOCK;
    g_midiRunning = 1;
    pthread_create(&g_midiThread, NULL, midi_thread, NULL);
    return 1;
}

EXPORT void KS_SetMidiCCCallback(MidiCCCallback cb, void* ud) { LOCK; g_ccCallback = cb; g_ccUd = ud; UNLOCK; }

/* -- generated MIDI: nothing generates notes here -- */
EXPORT void KS_SetGeneratedMidiCaptureEnabled(int enabled) { LOCK; g_generatedCapture = enabled; UNLOCK; }
EXPORT int KS_DrainGeneratedMidi(NativeGeneratedMidi* out, int cap) { (void)out; (void)cap; return 0; }

/* -- audio input: the stand-in has no input device -- */
EXPORT void KS_StartCapture(void) { LOCK; g_capturing = 1; UNLOCK; }
EXPORT void KS_StopCapture(void) { LOCK; g_capturing = 0; UNLOCK; }
EXPORT int KS_IsCapturing(void) { LOCK; int c = g_capturing; UNLOCK; return c; }
EXPORT int KS_SetAudioInputEnabled(int enabled) { (void)enabled; return 0; }
EXPORT int KS_IsAudioInputEnabled(void) { return 0; }
EXPORT int KS_DrainCapture(float* out, int cap) { (void)out; (void)cap; return 0; }
EXPORT int KS_CaptureOverflowed(void) { return 0; }

/* -- plug-in scan: JSON arrays [{"name","vendor","category","path","uid","isInstrument"}] --
 * The blocklist is a JSON array of absolute plug-in paths to leave out (NULL: none). */
EXPORT char* KS_ScanPluginFile(const char* path) {
    Buf b = {0}; put(&b, "[");
    if (path) put_plugin(&b, path, NULL);
    put(&b, "]");
    return b.data;
}
EXPORT char* KS_ScanPluginDirectory(const char* dir, const char* blocklist) {
    Buf b = {0}; put(&b, "[");
    if (dir) scan_directory(&b, dir, blocklist);
    put(&b, "]");
    return b.data;
}
/* The default folders are the VST3 locations on Linux: ~/.vst3, /usr/lib/vst3, /usr/local/lib/vst3. */
EXPORT char* KS_ScanPlugins(const char* blocklist) {
    Buf b = {0}; put(&b, "[");
    const char* home = getenv("HOME");
    if (home) { char dir[PATH_MAX]; snprintf(dir, sizeof dir, "%s/.vst3", home); scan_directory(&b, dir, blocklist); }
    scan_directory(&b, "/usr/lib/vst3", blocklist);
    scan_directory(&b, "/usr/local/lib/vst3", blocklist);
    put(&b, "]");
    return b.data;
}
