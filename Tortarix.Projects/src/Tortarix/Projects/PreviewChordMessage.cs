/*
 * Declares immutable message payloads for chord preview, genre and harmony changes, effect
 * automation and live recording, each a readonly record struct compared by value.
 */
using Tortarix.Core.Effects;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Harmonies;
using System.Collections.Generic;

namespace Tortarix.Projects;

/// <summary>
/// Octave defaults to 4 when a sender omits it.
/// </summary>
public readonly record struct PreviewChordMessage(Chord Chord, int Octave = 4);
public readonly record struct ChordPreviewProgressMessage(long Tick);
public readonly record struct GenreChangedMessage(Genre.Model.GenreProfile Profile);

public readonly record struct HarmonicProgressionChangedMessage(IReadOnlyList<HarmonicSlot> Progression);
public readonly record struct ChordComplexityChangedMessage(ChordComplexity Complexity);

public readonly record struct AutomateParameterMessage(AudioEffectSlot Slot, int MacroIndex);
/// <summary>
/// Carries no fields, so the message type alone signals the change.
/// </summary>
public readonly record struct AutomationLanesChangedMessage;

public readonly record struct RecordingModeChangedMessage(RecordingMode Mode);
public readonly record struct LiveInputNoteMessage(int MidiNote, float Velocity, bool IsNoteOn, long Tick);
public readonly record struct RecordingCountdownMessage(int BeatsRemaining);
