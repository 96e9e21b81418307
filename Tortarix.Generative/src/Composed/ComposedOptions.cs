using System.Collections.Immutable;
using Tortarix.Generative.Arrangement;
using Tortarix.Genre.Model;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Scales;

namespace Tortarix.Generative.Composed;

/// <summary>
/// Aufträge to <see cref="ComposedComposer"/>: Tonart, Länge und
/// Genre-Profil plus ein paar optionale Overrides. Alle Defaults zeigen
/// auf „absichtlich unbestimmt" — der eigentliche Genre-Kontext kommt
/// aus dem <see cref="GenreProfile"/>, wir wollen hier nichts genrespezifisches
/// hardcoden.
/// </summary>
public sealed record ComposedOptions
{
    /// <summary>Gewählte Tonart. Muss gesetzt sein.</summary>
    public required MusicalKey Key { get; init; }

    /// <summary>Gesamtlänge des Ergebnisses in Ticks.</summary>
    public required long LengthTicks { get; init; }

    /// <summary>
    /// Genre-Profil — treibt Form, Kadenz-Bias und Harmonic Rhythm.
    /// Standard ist <see cref="GenreProfile.Neutral"/>.
    /// </summary>
    public GenreProfile Genre { get; init; } = GenreProfile.Neutral;

    /// <summary>Tiefster erlaubter MIDI-Ton. Standard 60 (C4).</summary>
    public int LowMidi { get; init; } = 60;

    /// <summary>Höchster erlaubter MIDI-Ton. Standard 84 (C6).</summary>
    public int HighMidi { get; init; } = 84;

    /// <summary>
    /// Optionale SongSection-Vorgabe pro Section-Rolle + Takt-Anzahl.
    /// Standard ist leer; dann zieht der Komponist aus
    /// <c>Genre.SongStructure</c> eine plausible Form.
    /// </summary>
    public ImmutableArray<FormSection> Form { get; init; } = ImmutableArray<FormSection>.Empty;

    /// <summary>
    /// Pre-existing harmony — wenn nicht leer, komponiert der Komponist
    /// nur Melodie auf Basis dieser Slots.
    /// </summary>
    public ImmutableArray<HarmonicSlot> Chords { get; init; } = ImmutableArray<HarmonicSlot>.Empty;

    /// <summary>
    /// Arrangement plan: An/Aus-Pläne für Tracks, CC-Automation-Kurven.
    /// </summary>
    public ArrangementPlan Plan { get; init; } = ArrangementPlan.Empty;

    /// <summary>
    /// Arrangement-aware ghost-note accompaniment layers. Default is empty —
    /// no accompaniment.
    /// </summary>
    public LayerContext Layers { get; init; } = LayerContext.Empty;

    /// <summary>Softmax-Temperatur für Melodieknoten-Sampling.</summary>
    public float TauMelody { get; init; } = 0.7f;

    /// <summary>Softmax-Temperatur für Harmonie-Rollen und deren Realisierung.</summary>
    public float TauHarmony { get; init; } = 0.4f;

    /// <summary>
    /// Defaultwert für die Position der Bogen-Spitze innerhalb einer Section
    /// (0..1). Per-Section-Override über <see cref="FormSection.PeakPositionOverride"/>
    /// der Form-Spec. Hier nur Erstbelegung für Sections die nicht explizit
    /// overridden sind.
    /// </summary>
    public float PeakPosition { get; init; } = 0.7f;

    /// <summary>
    /// Defaultwert für die Bogen-Höhe (0..1).
    /// Per-Section-Override: <see cref="FormSection.PeakHeightOverride"/>.
    /// </summary>
    public float PeakHeight { get; init; } = 1f;

    /// <summary>
    /// Stärke der Gap-Fill-Regel (0..1). Standardmäßig 1.0.
    /// </summary>
    public float GapFillStrength { get; init; } = 1f;

    /// <summary>
    /// Motif productions to weave into the melody phrase by phrase. When empty,
    /// the composer carves its symbolic motif from the key pool instead.
    /// </summary>
    public ImmutableArray<MotifProduction> Productions { get; init; } = ImmutableArray<MotifProduction>.Empty;

    /// <summary>
    /// Optional explicit seed-motif size in scale steps of <see cref="Key"/>.
    /// Defaults to null (automatic).
    /// </summary>
    public int? SeedMotifSteps { get; init; }

    /// <summary>Standard-Bogenform für dieses Stück.</summary>
    public ContourShape DefaultContour { get; init; }

    /// <summary>
    /// Breite der Tension-Glocke des Bogens (0..1). Standard 0.25.
    /// </summary>
    public float TensionSigma { get; init; } = 0.25f;

    /// <summary>
    /// Richtet Motive an Taktgrenzen aus. Voreinstellung an.
    /// </summary>
    public bool BarAlignedMotifs { get; init; } = true;
}
