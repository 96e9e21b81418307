using Tortarix.Audio.Effects;
using Tortarix.Core.Effects;
using Tortarix.UI.Core.Controls;

namespace Tortarix.UI.Effects;

/// <summary>
/// One effect slot as the cards, popups and heroes edit it: on/off, preset and the normalized
/// macro values. Macro changes are raised as "Macro{i}" so a control can redraw for the macros it
/// shows. <see cref="ToSettings"/> gives the stored form, with the macros as "Macro{i}" parameters.
/// </summary>
internal sealed class EffectCardViewModel : ViewModelBase
{
    private readonly float[] _macros;
    private bool _enabled;
    private bool _bypassed;
    private string _badge = "";
    private string _presetName = "";

    public EffectCardViewModel(EffectDescriptor descriptor)
    {
        Slot = descriptor.Slot;
        Name = descriptor.Name;
        Level = descriptor.Level;
        Macros = descriptor.Macros;
        PresetNames = descriptor.PresetNames;
        _macros = new float[Macros.Count];
        Load(null);
    }

    public AudioEffectSlot Slot { get; }
    public string Name { get; }
    public EffectLevel Level { get; }
    public IReadOnlyList<MacroDescriptor> Macros { get; }
    public IReadOnlyList<string> PresetNames { get; }

    public string PresetName { get => _presetName; private set => Set(ref _presetName, value); }

    public bool Enabled { get => _enabled; set => Set(ref _enabled, value); }

    /// <summary>Muted in the engine while the stored settings stay as they are (UI only).</summary>
    public bool Bypassed { get => _bypassed; set => Set(ref _bypassed, value); }

    /// <summary>Short note shown on the compact card, e.g. the sidechain source.</summary>
    public string Badge { get => _badge; set => Set(ref _badge, value); }

    public float Macro0 => GetMacro(0);
    public float Macro2 => GetMacro(2);
    public float Macro3 => GetMacro(3);

    public float GetMacro(int index) => index >= 0 && index < _macros.Length ? _macros[index] : 0f;

    public void SetMacro(int index, float value)
    {
        if (index < 0 || index >= _macros.Length || _macros[index] == value) return;
        _macros[index] = value;
        OnPropertyChanged($"Macro{index}");
    }

    /// <summary>Sets the macros to the preset's starting values and marks it as the current preset.</summary>
    public void ApplyPreset(string name)
    {
        var preset = AudioEffectPresets.GetPresets(Slot).FirstOrDefault(p => p.Name == name);
        if (preset is not null)
            for (int i = 0; i < preset.DefaultMacros.Length && i < _macros.Length; i++)
                SetMacro(i, preset.DefaultMacros[i]);
        PresetName = name;
    }

    /// <summary>Loads stored settings; null gives the catalog defaults, switched off.</summary>
    public void Load(AudioEffectSettings? settings)
    {
        for (int i = 0; i < _macros.Length; i++)
            SetMacro(i, settings?.GetParam($"Macro{i}", Macros[i].Default) ?? Macros[i].Default);
        Enabled = settings?.Enabled ?? false;
        PresetName = settings?.PresetName ?? "";
    }

    public AudioEffectSettings ToSettings()
    {
        var parameters = new Dictionary<string, float>(_macros.Length);
        for (int i = 0; i < _macros.Length; i++)
            parameters[$"Macro{i}"] = _macros[i];
        return new AudioEffectSettings { Slot = Slot, Enabled = Enabled, PresetName = PresetName, Parameters = parameters };
    }
}
