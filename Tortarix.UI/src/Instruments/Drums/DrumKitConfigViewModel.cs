using Tortarix.Sequencer.Drums;

namespace Tortarix.UI.Instruments.Drums;

/// <summary>One editable voice of the kit dialog.</summary>
internal sealed class DrumVoiceEntry(DrumVoiceRole role, int midiNote, string? customName)
{
    public DrumVoiceRole Role { get; set; } = role;
    public int MidiNote { get; set; } = midiNote;
    public string? CustomName { get; set; } = customName;
}

/// <summary>The kit dialog's working list of voices, turned into the track's kit on OK.</summary>
internal sealed class DrumKitConfigViewModel(DrumVoice[] voices)
{
    public List<DrumVoiceEntry> Voices { get; } = voices.Select(ToEntry).ToList();

    public void AddVoice(DrumVoiceRole role, int midiNote) => Voices.Add(new DrumVoiceEntry(role, midiNote, null));

    public void RemoveVoiceAt(int index)
    {
        if (index >= 0 && index < Voices.Count) Voices.RemoveAt(index);
    }

    /// <summary>Replaces the voices with the default General MIDI kit.</summary>
    public void ResetToGm()
    {
        Voices.Clear();
        Voices.AddRange(DrumPattern.DefaultKit().Voices.Select(ToEntry));
    }

    public List<DrumVoice> BuildResult() =>
        Voices.Select(e => new DrumVoice(e.Role, e.MidiNote, e.CustomName)).ToList();

    private static DrumVoiceEntry ToEntry(DrumVoice v) => new(v.Role, v.MidiNote, v.CustomName);
}
