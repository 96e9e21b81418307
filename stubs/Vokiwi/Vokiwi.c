/*
 * Vokiwi stand-in: a plain replacement for the native voice engine libVokiwi.so that
 * Tortarix.Native.NativeVokiwi imports (vocal take analysis, note correction, voice stack). It is
 * not the real engine: it does no formant work, no vibrato shaping and no vocoder. It analyses a
 * mono take into notes from its pitch (voiced frames found by energy, pitch by autocorrelation,
 * runs of steady pitch become notes), keeps notes, parameters and voices as the calls describe
 * them, and renders by resampling the take: each note's span is pitch-shifted toward its target
 * pitch by a two-head resampler (read heads moving at the pitch ratio, crossfaded), and each voice
 * of the stack is a further resampled copy at its interval, detune and gain.
 *
 * ABI 1, result codes as VkResult; every call takes the engine's mutex except vk_cancel, which
 * only raises a flag that a running (or the next) render answers with Cancelled. Buffers follow the
 * two-call pattern: a NULL destination asks for the size; a count never exceeds the capacity given.
 *
 * Parameters used: Transpose, AutotuneOn and Correction (render), KeyRoot and ScaleType (notes of
 * the analysis snap to the scale when a key is set). TargetMode, MaxPullSemis, VibratoRetain and
 * CorrectionSpeedMs are kept only. Voices: interval, detune, gain, level curve and correction
 * weight are rendered; base, smoothness, pan, timbre engine, formant curve and carrier settings are
 * kept only. The render is one channel at the take's rate; only whole-take renders are supported.
 */
#include <math.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdatomic.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

enum { VK_OK, VK_INVALID_ARG, VK_STATE, VK_ALLOC, VK_CANCELLED, VK_VERSION, VK_BUFFER_SIZE, VK_INTERNAL, VK_UNSUPPORTED };
/* Capability bits: 1 range render, 2 multi-channel, 4 vocal design (voice stack), 8 voice params. */
#define CAPABILITIES (4u | 8u)
#define DEFAULT_BPM 120.0
#define ANALYSIS_RATE 16000.0 /* the take is decimated to about this rate for pitch analysis */
#define MIN_NOTE_HOPS 6       /* 60 ms: shorter runs of steady pitch are not notes */

/* ---- structs shared with managed code (layouts fixed by the callers) ---- */
typedef struct { uint32_t StructSize; int TargetMode, ScaleType, KeyRoot, Transpose, AutotuneOn; float Correction, MaxPullSemis, VibratoRetain, CorrectionSpeedMs; } VkParams;
typedef struct { double StartBeat, LengthBeats; int MidiPitch; float Correction; uint64_t Reserved; } VkNote;
typedef struct { int Base, IntervalSemis; float CorrectionWeight, Smoothness, GainDb, Pan; int Engine, FormantOffset, FormantCount; uint32_t Reserved; } VkVoice;
typedef struct {
    VkVoice v; int GainOffset, GainCount; float DetuneCents; int CarrierWave; float CarrierNoiseMix, EnvelopeMs; int BandCount; float BandQ; uint32_t Reserved2;
} VkVoice2;
typedef struct { double TimeSec, Value; } VkCurvePoint;
_Static_assert(sizeof(VkParams) == 40 && sizeof(VkNote) == 32 && sizeof(VkVoice) == 40 && sizeof(VkVoice2) == 76 && sizeof(VkCurvePoint) == 16, "layout");

typedef struct {
    pthread_mutex_t lock;
    atomic_int cancel;
    float* take; int64_t frames; double rate, bpm;
    VkParams params;
    VkNote* notes; int noteCount; uint32_t generation;
    VkVoice2* voices; int voiceCount; VkCurvePoint* points; int pointCount;
    double* contour; int64_t hops, hopFrames, winFrames; /* pitch per 10 ms hop (MIDI, NAN = unvoiced) */
    float* out; int64_t outFrames; int rendered;
    char error[256];
} Engine;

/* A stretch of the take rendered at one pitch: pull = the note's correction toward its target in
 * semitones (0 outside notes), period = the sung period in frames (0 = unknown). */
typedef struct { int64_t a, b; double pull, period; } Span;

static int fail(Engine* e, int code, const char* fmt, ...) {
    va_list args; va_start(args, fmt); vsnprintf(e->error, sizeof e->error, fmt, args); va_end(args);
    return code;
}

#define ENTER(e) if (!(e)) return VK_INVALID_ARG; pthread_mutex_lock(&(e)->lock)
#define LEAVE(e, r) do { int _r = (r); pthread_mutex_unlock(&(e)->lock); return _r; } while (0)

static double midi_of(double hz) { return 69.0 + 12.0 * log2(hz / 440.0); }
static double hz_of(double midi) { return 440.0 * pow(2.0, (midi - 69.0) / 12.0); }
static double beats_to_frames(const Engine* e, double beats) { return beats * 60.0 / e->bpm * e->rate; }

/* ---- pitch analysis ---- */
static int ensure_contour(Engine* e) {
    if (e->contour || e->frames == 0) return 1;
    int step = e->rate > 1.5 * ANALYSIS_RATE ? (int)(e->rate / ANALYSIS_RATE) : 1;
    double rate = e->rate / step;
    int64_t n = e->frames / step;
    int hop = (int)(rate * 0.01), win = (int)(rate * 0.04), minLag = (int)(rate / 1000.0), maxLag = (int)(rate / 60.0) + 1;
    int len = win - maxLag - 1; /* frames correlated at each lag */
    e->hopFrames = (int64_t)hop * step; e->winFrames = (int64_t)win * step;
    e->hops = n >= win && len > 0 && hop > 0 && minLag >= 2 ? (n - win) / hop + 1 : 0;
    float* x = malloc(sizeof(float) * (n + 1));
    double* rms = malloc(sizeof(double) * (e->hops + 1));
    double* c = malloc(sizeof(double) * (maxLag + 2));
    e->contour = malloc(sizeof(double) * (e->hops + 1));
    if (!x || !rms || !c || !e->contour) { free(x); free(rms); free(c); free(e->contour); e->contour = NULL; return 0; }
    for (int64_t i = 0; i < n; i++) {
        double s = 0;
        for (int j = 0; j < step; j++) s += e->take[i * step + j];
        x[i] = (float)(s / step);
    }
    x[n] = 0;
    double loudest = 0;
    for (int64_t h = 0; h < e->hops; h++) {
        double s = 0;
        for (int i = 0; i < win; i++) s += (double)x[h * hop + i] * x[h * hop + i];
        rms[h] = sqrt(s / win);
        if (rms[h] > loudest) loudest = rms[h];
    }
    /* A frame is voiced when it is within 26 dB of the loudest and clearly periodic. */
    double quiet = fmax(1e-4, 0.05 * loudest);
    for (int64_t h = 0; h < e->hops; h++) {
        e->contour[h] = NAN;
        if (rms[h] < quiet) continue;
        const float* a = x + h * hop;
        double e1 = 0, e2 = 0, best = 0;
        for (int i = 0; i < len; i++) e1 += (double)a[i] * a[i];
        for (int i = 0; i < len; i++) e2 += (double)a[minLag - 1 + i] * a[minLag - 1 + i];
        for (int lag = minLag - 1; lag <= maxLag + 1; lag++) {
            double num = 0;
            for (int i = 0; i < len; i++) num += (double)a[i] * a[i + lag];
            c[lag] = e1 > 0 && e2 > 0 ? num / sqrt(e1 * e2) : 0;
            if (lag >= minLag && lag <= maxLag && c[lag] > best) best = c[lag];
            e2 += (double)a[lag + len] * a[lag + len] - (double)a[lag] * a[lag];
        }
        if (best < 0.6) continue;
        /* The shortest lag that peaks near the best is the period (a longer one is a multiple). */
        for (int lag = minLag; lag <= maxLag; lag++) {
            if (c[lag] < 0.9 * best || c[lag] < c[lag - 1] || c[lag] < c[lag + 1]) continue;
            double curve = c[lag - 1] - 2 * c[lag] + c[lag + 1];
            double period = lag + (curve < 0 ? 0.5 * (c[lag - 1] - c[lag + 1]) / curve : 0);
            e->contour[h] = midi_of(rate / period);
            break;
        }
    }
    free(x); free(rms); free(c);
    return 1;
}

/* Snaps a pitch to the scale of the key (ScaleType 0 major, 1 minor; 2 chromatic or no key: as is). */
static int snap(const VkParams* p, int midi) {
    static const int major[12] = { 1, 0, 1, 0, 1, 1, 0, 1, 0, 1, 0, 1 }, minor[12] = { 1, 0, 1, 1, 0, 1, 0, 1, 1, 0, 1, 0 };
    if (p->KeyRoot < 0 || (p->ScaleType != 0 && p->ScaleType != 1)) return midi;
    const int* scale = p->ScaleType == 0 ? major : minor;
    for (int d = 0; d < 12; d++) {
        if (scale[((midi - d - p->KeyRoot) % 12 + 12) % 12]) return midi - d;
        if (scale[((midi + d - p->KeyRoot) % 12 + 12) % 12]) return midi + d;
    }
    return midi;
}

static int add_note(Engine* e, int64_t first, int64_t last, double sum, VkNote** notes, int* count) {
    double from = (double)(first * e->hopFrames + e->winFrames / 2 - e->hopFrames / 2);
    double to = (double)(last * e->hopFrames + e->winFrames / 2 + e->hopFrames / 2);
    VkNote* grown = realloc(*notes, sizeof(VkNote) * (*count + 1));
    if (!grown) return 0;
    *notes = grown;
    grown[(*count)++] = (VkNote){ from / e->rate * e->bpm / 60.0, (to - from) / e->rate * e->bpm / 60.0,
                                  snap(&e->params, (int)lround(sum / (double)(last - first + 1))), 1.0f, 0 };
    return 1;
}

/* The mean sung pitch (MIDI) over the voiced hops centred in [a, b); NAN when none is voiced. */
static double sung_pitch(const Engine* e, int64_t a, int64_t b) {
    double sum = 0; int count = 0;
    for (int64_t h = 0; h < e->hops; h++) {
        int64_t centre = h * e->hopFrames + e->winFrames / 2;
        if (centre >= a && centre < b && !isnan(e->contour[h])) { sum += e->contour[h]; count++; }
    }
    return count ? sum / count : NAN;
}

/* ---- rendering ---- */
static float sample_at(const Engine* e, double pos) {
    if (pos <= 0) return e->take[0];
    if (pos >= (double)(e->frames - 1)) return e->take[e->frames - 1];
    int64_t i = (int64_t)pos; double f = pos - (double)i;
    return (float)(e->take[i] * (1 - f) + e->take[i + 1] * f);
}

static double level_at(const VkCurvePoint* p, int n, double sec) {
    if (n == 0) return 1.0;
    if (sec <= p[0].TimeSec) return p[0].Value;
    for (int i = 1; i < n; i++)
        if (sec < p[i].TimeSec) return p[i - 1].Value + (p[i].Value - p[i - 1].Value) * (sec - p[i - 1].TimeSec) / (p[i].TimeSec - p[i - 1].TimeSec);
    return p[n - 1].Value;
}

/* Adds one resampled copy of the take to out. Two read heads move at the pitch ratio and jump back
 * (or ahead) by a window W when they drift W/2 from the output position; triangular crossfades
 * hide the jumps. W/2 is a whole number of sung periods, so the two heads stay in phase. */
static int add_layer(Engine* e, float* out, const Span* spans, int spanCount, double semis, double pullWeight, double gain, const VkCurvePoint* level, int levelCount) {
    for (int s = 0; s < spanCount; s++) {
        const Span* sp = &spans[s];
        double ratio = pow(2.0, (semis + pullWeight * sp->pull) / 12.0);
        double half = sp->period > 0 ? sp->period * fmax(1.0, round(0.015 * e->rate / sp->period)) : 0.015 * e->rate;
        for (int64_t t = sp->a; t < sp->b; t++) {
            if (((t - sp->a) & 4095) == 0 && atomic_load(&e->cancel)) return 0;
            double u = (ratio - 1.0) * (double)(t - sp->a) / (2 * half), y = 0;
            for (int k = 0; k < 2; k++) {
                double phase = u + 0.5 * k; phase -= floor(phase);
                double w = 1.0 - fabs(2 * phase - 1);
                if (w > 0) y += w * sample_at(e, (double)t + (phase - 0.5) * 2 * half);
            }
            out[t] += (float)(gain * level_at(level, levelCount, (double)t / e->rate) * y);
        }
    }
    return 1;
}

static int by_start(const void* x, const void* y) {
    double a = ((const VkNote*)x)->StartBeat, b = ((const VkNote*)y)->StartBeat;
    return (a > b) - (a < b);
}

/* Cuts the take into spans: each note's (sorted, overlaps cut) and the stretches between them. */
static Span* build_spans(Engine* e, int* count) {
    VkNote* sorted = malloc(sizeof(VkNote) * (e->noteCount + 1));
    Span* spans = malloc(sizeof(Span) * (2 * e->noteCount + 1));
    if (!sorted || !spans) { free(sorted); free(spans); return NULL; }
    memcpy(sorted, e->notes, sizeof(VkNote) * e->noteCount);
    qsort(sorted, e->noteCount, sizeof(VkNote), by_start);
    int n = 0; int64_t pos = 0;
    for (int i = 0; i < e->noteCount; i++) {
        int64_t a = (int64_t)llround(beats_to_frames(e, sorted[i].StartBeat));
        int64_t b = (int64_t)llround(beats_to_frames(e, sorted[i].StartBeat + sorted[i].LengthBeats));
        if (a < pos) a = pos;
        if (b > e->frames) b = e->frames;
        if (b <= a) continue;
        if (a > pos) spans[n++] = (Span){ pos, a, 0, 0 };
        double sung = sung_pitch(e, a, b);
        spans[n++] = isnan(sung) ? (Span){ a, b, 0, 0 } : (Span){ a, b, sorted[i].Correction * (sorted[i].MidiPitch - sung), e->rate / hz_of(sung) };
        pos = b;
    }
    if (pos < e->frames) spans[n++] = (Span){ pos, e->frames, 0, 0 };
    free(sorted);
    *count = n;
    return spans;
}

/* ---- exports ---- */
EXPORT int vk_abi_version(void) { return 1; }

EXPORT int vk_create(int abi, void** out) {
    if (!out) return VK_INVALID_ARG;
    *out = NULL;
    if (abi != 1) return VK_VERSION;
    Engine* e = calloc(1, sizeof(Engine));
    if (!e) return VK_ALLOC;
    pthread_mutex_init(&e->lock, NULL);
    e->rate = 48000.0; e->bpm = DEFAULT_BPM;
    /* The defaults of VoiceRenderParams: no key, autotune on at full correction. */
    e->params = (VkParams){ sizeof(VkParams), 0, 0, -1, 0, 1, 1.0f, 2.0f, 0.7f, 40.0f };
    *out = e;
    return VK_OK;
}

EXPORT void vk_destroy(void* engine) {
    Engine* e = engine;
    if (!e) return;
    free(e->take); free(e->notes); free(e->voices); free(e->points); free(e->contour); free(e->out);
    pthread_mutex_destroy(&e->lock);
    free(e);
}

EXPORT int vk_get_capabilities(void* engine, uint32_t* flags) {
    if (!engine || !flags) return VK_INVALID_ARG;
    *flags = CAPABILITIES;
    return VK_OK;
}

EXPORT int vk_set_take(void* engine, const float* mono, int64_t frames, double rate) {
    Engine* e = engine;
    ENTER(e);
    if (frames < 0 || (frames > 0 && !mono) || !(rate > 0)) LEAVE(e, fail(e, VK_INVALID_ARG, "A take needs samples and a positive sample rate."));
    float* copy = malloc(sizeof(float) * (frames + 1));
    if (!copy) LEAVE(e, fail(e, VK_ALLOC, "Out of memory for a take of %lld frames.", (long long)frames));
    if (frames) memcpy(copy, mono, sizeof(float) * frames);
    free(e->take); free(e->contour); free(e->notes);
    e->take = copy; e->frames = frames; e->rate = rate; e->contour = NULL; e->hops = 0;
    /* A new take has not been analysed yet: the notes of the previous one go. */
    e->notes = NULL; e->noteCount = 0;
    LEAVE(e, VK_OK);
}

EXPORT int vk_set_tempo(void* engine, double bpm) {
    Engine* e = engine;
    ENTER(e);
    if (!(bpm > 0)) LEAVE(e, fail(e, VK_INVALID_ARG, "The tempo must be positive."));
    e->bpm = bpm;
    LEAVE(e, VK_OK);
}

EXPORT int vk_set_params(void* engine, const VkParams* params) {
    Engine* e = engine;
    ENTER(e);
    if (!params || params->StructSize < sizeof(VkParams)) LEAVE(e, fail(e, VK_INVALID_ARG, "Unknown parameter layout."));
    e->params = *params;
    e->params.StructSize = sizeof(VkParams);
    LEAVE(e, VK_OK);
}

EXPORT int vk_analyze(void* engine) {
    Engine* e = engine;
    ENTER(e);
    if (!e->take) LEAVE(e, fail(e, VK_STATE, "No take to analyse."));
    if (!ensure_contour(e)) LEAVE(e, fail(e, VK_ALLOC, "Out of memory analysing the take."));
    VkNote* notes = NULL; int count = 0;
    int64_t first = -1; double sum = 0, reference = 0;
    for (int64_t h = 0; h <= e->hops; h++) {
        double m = h < e->hops ? e->contour[h] : NAN;
        /* A run of steady pitch ends where the pitch leaves its first frame's semitone. */
        if (first >= 0 && (isnan(m) || fabs(m - reference) > 0.7)) {
            if (h - first >= MIN_NOTE_HOPS && !add_note(e, first, h - 1, sum, &notes, &count)) { free(notes); LEAVE(e, fail(e, VK_ALLOC, "Out of memory.")); }
            first = -1;
        }
        if (first < 0 && !isnan(m)) { first = h; sum = 0; reference = round(m); }
        if (first >= 0) sum += m;
    }
    free(e->notes);
    e->notes = notes; e->noteCount = count; e->generation++;
    LEAVE(e, VK_OK);
}

EXPORT int vk_get_notes(void* engine, VkNote* dst, int capacity, int* count) {
    Engine* e = engine;
    ENTER(e);
    if (!count || capacity < 0) LEAVE(e, fail(e, VK_INVALID_ARG, "A count and a non-negative capacity are needed."));
    if (!dst) { *count = e->noteCount; LEAVE(e, VK_OK); }
    int n = e->noteCount < capacity ? e->noteCount : capacity;
    memcpy(dst, e->notes, sizeof(VkNote) * n);
    *count = n;
    LEAVE(e, n < e->noteCount ? fail(e, VK_BUFFER_SIZE, "%d notes do not fit in %d.", e->noteCount, capacity) : VK_OK);
}

EXPORT int vk_set_notes(void* engine, const VkNote* src, int count) {
    Engine* e = engine;
    ENTER(e);
    if (count < 0 || (count > 0 && !src)) LEAVE(e, fail(e, VK_INVALID_ARG, "Notes are missing."));
    VkNote* copy = malloc(sizeof(VkNote) * (count + 1));
    if (!copy) LEAVE(e, fail(e, VK_ALLOC, "Out of memory."));
    if (count) memcpy(copy, src, sizeof(VkNote) * count);
    free(e->notes);
    e->notes = copy; e->noteCount = count;
    LEAVE(e, VK_OK);
}

EXPORT int vk_set_note_correction(void* engine, int index, float weight) {
    Engine* e = engine;
    ENTER(e);
    if (index < 0 || index >= e->noteCount) LEAVE(e, fail(e, VK_INVALID_ARG, "No note at index %d (%d notes).", index, e->noteCount));
    e->notes[index].Correction = weight;
    LEAVE(e, VK_OK);
}

EXPORT int vk_get_note_generation(void* engine, uint32_t* generation) {
    Engine* e = engine;
    ENTER(e);
    if (!generation) LEAVE(e, VK_INVALID_ARG);
    *generation = e->generation;
    LEAVE(e, VK_OK);
}

/* Keeps a voice stack given at any stride of at least VkVoice (wide fields past the stride are 0). */
static int store_voices(Engine* e, const void* voices, int count, uint32_t stride, const VkCurvePoint* points, int pointCount) {
    if (count < 0 || pointCount < 0 || (count > 0 && !voices) || (pointCount > 0 && !points) || stride < sizeof(VkVoice))
        return fail(e, VK_INVALID_ARG, "Invalid voice stack.");
    VkVoice2* copy = calloc(count + 1, sizeof(VkVoice2));
    VkCurvePoint* curve = malloc(sizeof(VkCurvePoint) * (pointCount + 1));
    if (!copy || !curve) { free(copy); free(curve); return fail(e, VK_ALLOC, "Out of memory."); }
    for (int i = 0; i < count; i++) {
        memcpy(&copy[i], (const char*)voices + (size_t)i * stride, stride < sizeof(VkVoice2) ? stride : sizeof(VkVoice2));
        const VkVoice2* v = &copy[i];
        if (v->v.FormantOffset < 0 || v->v.FormantCount < 0 || v->v.FormantOffset + v->v.FormantCount > pointCount
            || v->GainOffset < 0 || v->GainCount < 0 || v->GainOffset + v->GainCount > pointCount) {
            free(copy); free(curve);
            return fail(e, VK_INVALID_ARG, "Voice %d points past the %d curve points.", i, pointCount);
        }
    }
    if (pointCount) memcpy(curve, points, sizeof(VkCurvePoint) * pointCount);
    free(e->voices); free(e->points);
    e->voices = copy; e->voiceCount = count; e->points = curve; e->pointCount = pointCount;
    return VK_OK;
}

EXPORT int vk_set_voices(void* engine, const VkVoice* voices, int count, const VkCurvePoint* points, int pointCount) {
    Engine* e = engine;
    ENTER(e);
    LEAVE(e, store_voices(e, voices, count, sizeof(VkVoice), points, pointCount));
}

EXPORT int vk_set_voices2(void* engine, const VkVoice2* voices, int count, uint32_t structSize, const VkCurvePoint* points, int pointCount) {
    Engine* e = engine;
    ENTER(e);
    LEAVE(e, store_voices(e, voices, count, structSize, points, pointCount));
}

EXPORT int vk_render(void* engine, double startBeat, double lengthBeats) {
    Engine* e = engine;
    ENTER(e);
    if (startBeat != 0 || lengthBeats >= 0) LEAVE(e, fail(e, VK_UNSUPPORTED, "Only whole-take renders are supported."));
    if (!e->take) LEAVE(e, fail(e, VK_STATE, "No take to render."));
    int spanCount = 0;
    Span* spans = ensure_contour(e) ? build_spans(e, &spanCount) : NULL;
    float* out = calloc(e->frames + 1, sizeof(float));
    if (!spans || !out) { free(spans); free(out); LEAVE(e, fail(e, VK_ALLOC, "Out of memory rendering.")); }
    const VkParams* p = &e->params;
    double pull = p->AutotuneOn ? p->Correction : 0.0;
    int ok = add_layer(e, out, spans, spanCount, p->Transpose, pull, 1.0, NULL, 0);
    for (int i = 0; ok && i < e->voiceCount; i++) {
        const VkVoice2* v = &e->voices[i];
        ok = add_layer(e, out, spans, spanCount, p->Transpose + v->v.IntervalSemis + v->DetuneCents / 100.0, pull * v->v.CorrectionWeight,
                       pow(10.0, v->v.GainDb / 20.0), e->points + v->GainOffset, v->GainCount);
    }
    free(spans);
    if (!ok) {
        free(out);
        atomic_store(&e->cancel, 0);
        LEAVE(e, fail(e, VK_CANCELLED, "The render was cancelled."));
    }
    /* A cancel that arrives after the last check applies to the next render. */
    free(e->out);
    e->out = out; e->outFrames = e->frames; e->rendered = 1;
    LEAVE(e, VK_OK);
}

EXPORT int vk_get_render_info(void* engine, int64_t* frames, int* channels, double* rate) {
    Engine* e = engine;
    ENTER(e);
    if (!frames || !channels || !rate) LEAVE(e, VK_INVALID_ARG);
    if (!e->rendered) LEAVE(e, fail(e, VK_STATE, "Nothing has been rendered yet."));
    *frames = e->outFrames; *channels = 1; *rate = e->rate;
    LEAVE(e, VK_OK);
}

EXPORT int vk_get_audio(void* engine, int channel, float* dst, int64_t capacity, int64_t* frames) {
    Engine* e = engine;
    ENTER(e);
    if (!frames || capacity < 0) LEAVE(e, VK_INVALID_ARG);
    if (!e->rendered) LEAVE(e, fail(e, VK_STATE, "Nothing has been rendered yet."));
    if (channel != 0) LEAVE(e, fail(e, VK_INVALID_ARG, "The render has one channel, not channel %d.", channel));
    if (!dst) { *frames = e->outFrames; LEAVE(e, VK_OK); }
    int64_t n = e->outFrames < capacity ? e->outFrames : capacity;
    memcpy(dst, e->out, sizeof(float) * n);
    *frames = n;
    LEAVE(e, n < e->outFrames ? fail(e, VK_BUFFER_SIZE, "%lld frames do not fit in %lld.", (long long)e->outFrames, (long long)capacity) : VK_OK);
}

EXPORT void vk_cancel(void* engine) {
    if (engine) atomic_store(&((Engine*)engine)->cancel, 1);
}

EXPORT int vk_get_last_error(void* engine, uint8_t* dst, int capacity, int* length) {
    Engine* e = engine;
    ENTER(e);
    if (!length || capacity < 0) LEAVE(e, VK_INVALID_ARG);
    /* The length counts the UTF-8 bytes without a terminator; none is written. */
    int n = (int)strlen(e->error);
    if (!dst) { *length = n; LEAVE(e, VK_OK); }
    int copied = n < capacity ? n : capacity;
    memcpy(dst, e->error, copied);
    *length = copied;
    LEAVE(e, copied < n ? VK_BUFFER_SIZE : VK_OK);
}
