namespace Tortarix.Sequencer.Piano;

/// <summary>
/// A timed articulation event inside a piano section — pedal changes, string damping,
/// sforzandos. <see cref="Offset"/> is in ticks from the section's start.
/// </summary>
public abstract record PianoSectionEvent(double Offset);

/// <summary>
/// Damp all strings for <see cref="Duration"/> ticks.
/// </summary>
public sealed record DampenStringsEvent(double Offset, double Duration) : PianoSectionEvent(Offset);

/// <summary>
/// A pedal position change. Non-null fields apply; a null field leaves that pedal as it is.
/// </summary>
public sealed record PedalChangeEvent(double Offset, bool? Sustain, bool? Soft, bool? Sostenuto) : PianoSectionEvent(Offset);

/// <summary>
/// A sforzando at its offset, shaped by its <see cref="Accent"/>.
/// </summary>
public sealed record SforzandoEvent(double Offset, SforzandoAccent Accent) : PianoSectionEvent(Offset);
