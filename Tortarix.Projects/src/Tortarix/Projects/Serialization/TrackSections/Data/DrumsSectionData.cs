/*
 * Plain records that hold a drum section's settings, its voices and per-step grids, along with
 * small records that pick a sound for a voice and step by integer and may add parameter offsets.
 */
namespace Tortarix.Projects.Serialization.TrackSections.Data;

using System.Collections.Generic;

internal sealed record DrumsSectionData : InstrumentSectionData
{

	public string Name { get; init; } = "";

	public long LengthTicks { get; init; }

	public string? MapName { get; init; }

	public int StepCount { get; init; }

	public List<DrumVoiceDto> Voices { get; init; } = [];

	/// <summary>
	/// Each grid starts as an empty jagged array, and this record does not tie their lengths to
	/// StepCount or to Voices.
	/// </summary>
	public bool[][] Steps { get; init; } = [];

	public float[][] Velocities { get; init; } = [];

	public byte[][] Probability { get; init; } = [];

	public int? Seed { get; init; }

	public sbyte[][] MicroTiming { get; init; } = [];

	public byte[][] Ratchet { get; init; } = [];

	public List<DrumConditionDto>? Conditions { get; init; }

	public List<DrumStepSoundDto>? StepSounds { get; init; }

	/// <summary>
	/// Fill has the type of this record, so a section can nest a second pattern of the same shape.
	/// </summary>
	public DrumsSectionData? Fill { get; init; }

	public int FillBar { get; init; } = -1;

	public List<DrumAccentSectionDto>? Accents { get; init; }
}

internal record DrumVoiceDto(string Role, int MidiNote, string? CustomName);

internal record DrumVoiceMacroDto(string Role, float Tune, float Length);

/// <summary>
/// Offsets defaults to null, so a step sound can be created without any parameter offsets.
/// </summary>
internal record DrumStepSoundDto(int Voice, int Step, int Sound, List<DrumStepOffsetDto>? Offsets = null);

internal record DrumStepOffsetDto(int Parameter, float Offset);
