/*
 * Bundles a voice's ten numeric settings, three text settings and two optional CurvePoint lists
 * into one object. The numeric and text settings are mutable through Get/Set methods, while the
 * two list references are fixed at construction or through an init accessor. Equality and hashing
 * run over every field in declaration order, but the lists take part by reference, so two
 * instances holding separately built lists with equal points are unequal. Clone copies every field
 * and shares the same list objects with the original.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Formatting;

namespace Model;

internal class VoiceParams : IEquatable<VoiceParams>
{
    private string _voiceName;
    private int _index;
    private float _gain;
    private float _pitch;
    private float _attack;
    private float _release;
    private string _style;
    /// <summary>
    /// Readonly, so the reference never changes after construction or an object initializer,
    /// although the list's contents can still be edited by anyone holding it.
    /// </summary>
    private readonly List<CurvePoint>? _formants;
    private readonly List<CurvePoint>? _levels;
    private float _depth;
    private string _waveform;
    private float _vibrato;
    private float _tension;
    private int _steps;
    private float _volume;

    /// <summary>
    /// Defaults give the name "Sung", the style "Natural", the waveform "Saw", a gain of 1 and zero
    /// elsewhere, with both lists null. The parameters Formant and Level start with capitals, so
    /// named arguments must use those spellings.
    /// </summary>
    public VoiceParams(string voiceName = "Sung", int index = 0, float gain = 1f, float pitch = 0f,
                     float attack = 0f, float release = 0f, string style = "Natural",
                     List<CurvePoint>? Formant = null, List<CurvePoint>? Level = null,
                     float depth = 0f, string waveform = "Saw", float vibrato = 0f,
                     float tension = 0f, int steps = 0, float volume = 0f)
    {
        _voiceName = voiceName;
        _index = index;
        _gain = gain;
        _pitch = pitch;
        _attack = attack;
        _release = release;
        _style = style;
        // The caller's list is stored, not copied, so later changes the caller makes to it show
        // through this object and alter its hash.
        _formants = Formant;
        _levels = Level;
        _depth = depth;
        _waveform = waveform;
        _vibrato = vibrato;
        _tension = tension;
        _steps = steps;
        _volume = volume;
    }

    protected virtual Type RuntimeType => typeof(VoiceParams);

    public string GetVoiceName() => _voiceName;

    public void SetVoiceName(string value) => _voiceName = value;

    public int GetIndex() => _index;

    public void SetIndex(int value) => _index = value;

    public float GetGain() => _gain;

    public void SetGain(float value) => _gain = value;

    public float GetPitch() => _pitch;

    public void SetPitch(float value) => _pitch = value;

    public float GetAttack() => _attack;

    public void SetAttack(float value) => _attack = value;

    public float GetRelease() => _release;

    public void SetRelease(float value) => _release = value;

    public string GetStyle() => _style;

    public void SetStyle(string value) => _style = value;

    /// <summary>
    /// The init accessor lets an object initializer replace the list the constructor set; for
    /// example, new VoiceParams(Formant: a) { Formants = b } ends with b, because the constructor
    /// runs first.
    /// </summary>
    public List<CurvePoint>? Formants
    {
        get => _formants;
        init => _formants = value;
    }

    public List<CurvePoint>? Levels
    {
        get => _levels;
        init => _levels = value;
    }

    public float GetDepth() => _depth;

    public void SetDepth(float value) => _depth = value;

    public string GetWaveform() => _waveform;

    public void SetWaveform(string value) => _waveform = value;

    public float GetVibrato() => _vibrato;

    public void SetVibrato(float value) => _vibrato = value;

    public float GetTension() => _tension;

    public void SetTension(float value) => _tension = value;

    public int GetSteps() => _steps;

    public void SetSteps(int value) => _steps = value;

    public float GetVolume() => _volume;

    public void SetVolume(float value) => _volume = value;

    public override string ToString()
    {
        StringBuilder builder = new StringBuilder();
        builder.Append(StringTable.DecodedString212());
        builder.Append(StringTable.DecodedString1());
        // AppendFields always returns true, so a space precedes the closing brace.
        if (AppendFields(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }

    protected virtual bool AppendFields(StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException if the stack is close to its limit, before
        // the long chain of appends starts.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append(StringTable.DecodedString213());
        builder.Append(GetVoiceName());
        builder.Append(StringTable.DecodedString214());
        builder.Append(GetIndex().ToString());
        builder.Append(StringTable.DecodedString215());
        builder.Append(GetGain().ToString());
        builder.Append(StringTable.DecodedString216());
        builder.Append(GetPitch().ToString());
        builder.Append(StringTable.DecodedString172());
        builder.Append(GetAttack().ToString());
        builder.Append(StringTable.DecodedString38());
        builder.Append(GetRelease().ToString());
        builder.Append(StringTable.DecodedString217());
        builder.Append(GetStyle());
        builder.Append(StringTable.DecodedString218());
        // StringBuilder.Append(object) writes the list's ToString, which for List<T> is its type
        // name rather than the points; a null list writes nothing.
        builder.Append(Formants);
        builder.Append(StringTable.DecodedString219());
        builder.Append(Levels);
        builder.Append(StringTable.DecodedString220());
        builder.Append(GetDepth().ToString());
        builder.Append(StringTable.DecodedString221());
        builder.Append(GetWaveform());
        builder.Append(StringTable.DecodedString222());
        builder.Append(GetVibrato().ToString());
        builder.Append(StringTable.DecodedString223());
        builder.Append(GetTension().ToString());
        builder.Append(StringTable.DecodedString224());
        builder.Append(GetSteps().ToString());
        builder.Append(StringTable.DecodedString225());
        builder.Append(GetVolume().ToString());
        return true;
    }

    public static bool operator !=(VoiceParams? left, VoiceParams? right) => !(left == right);

    public static bool operator ==(VoiceParams? left, VoiceParams? right) =>
        ReferenceEquals(left, right) || (left is not null && left.Equals(right));

    public override int GetHashCode()
    {
        // Starting from the runtime type's hash keeps derived types apart even when all fifteen
        // fields match.
        int num = EqualityComparer<Type>.Default.GetHashCode(RuntimeType);
        num = num * -1521134295 + EqualityComparer<string>.Default.GetHashCode(_voiceName);
        num = num * -1521134295 + EqualityComparer<int>.Default.GetHashCode(_index);
        num = num * -1521134295 + EqualityComparer<float>.Default.GetHashCode(_gain);
        num = num * -1521134295 + EqualityComparer<float>.Default.GetHashCode(_pitch);
        num = num * -1521134295 + EqualityComparer<float>.Default.GetHashCode(_attack);
        num = num * -1521134295 + EqualityComparer<float>.Default.GetHashCode(_release);
        num = num * -1521134295 + EqualityComparer<string>.Default.GetHashCode(_style);
        // The default comparer gives 0 for a null list and otherwise the list's reference-based
        // hash, so the result follows list identity, not content; the ! only silences the nullable
        // warning.
        num = num * -1521134295 + EqualityComparer<List<CurvePoint>?>.Default.GetHashCode(_formants!);
        num = num * -1521134295 + EqualityComparer<List<CurvePoint>?>.Default.GetHashCode(_levels!);
        num = num * -1521134295 + EqualityComparer<float>.Default.GetHashCode(_depth);
        num = num * -1521134295 + EqualityComparer<string>.Default.GetHashCode(_waveform);
        num = num * -1521134295 + EqualityComparer<float>.Default.GetHashCode(_vibrato);
        num = num * -1521134295 + EqualityComparer<float>.Default.GetHashCode(_tension);
        num = num * -1521134295 + EqualityComparer<int>.Default.GetHashCode(_steps);
        num = num * -1521134295 + EqualityComparer<float>.Default.GetHashCode(_volume);
        return num;
    }

    public override bool Equals(object? obj) => Equals(obj as VoiceParams);

    /// <summary>
    /// The chain stops at the first mismatch; the lists use List's inherited Equals, which is
    /// reference equality, and the float settings use float.Equals, where NaN equals NaN.
    /// </summary>
    public virtual bool Equals(VoiceParams? other) =>
        ReferenceEquals(this, other)
        || (other is not null
            && RuntimeType == other.RuntimeType
            && EqualityComparer<string>.Default.Equals(_voiceName, other._voiceName)
            && EqualityComparer<int>.Default.Equals(_index, other._index)
            && EqualityComparer<float>.Default.Equals(_gain, other._gain)
            && EqualityComparer<float>.Default.Equals(_pitch, other._pitch)
            && EqualityComparer<float>.Default.Equals(_attack, other._attack)
            && EqualityComparer<float>.Default.Equals(_release, other._release)
            && EqualityComparer<string>.Default.Equals(_style, other._style)
            && EqualityComparer<List<CurvePoint>?>.Default.Equals(_formants, other._formants)
            && EqualityComparer<List<CurvePoint>?>.Default.Equals(_levels, other._levels)
            && EqualityComparer<float>.Default.Equals(_depth, other._depth)
            && EqualityComparer<string>.Default.Equals(_waveform, other._waveform)
            && EqualityComparer<float>.Default.Equals(_vibrato, other._vibrato)
            && EqualityComparer<float>.Default.Equals(_tension, other._tension)
            && EqualityComparer<int>.Default.Equals(_steps, other._steps)
            && EqualityComparer<float>.Default.Equals(_volume, other._volume));

    /// <summary>
    /// Virtual so that a derived type returns its own type; the result is shallow with respect to
    /// the two lists.
    /// </summary>
    public virtual VoiceParams Clone() => new VoiceParams(this);

    /// <summary>
    /// Values and strings are copied, but both list fields end up pointing at the same List
    /// instances as the original, so adding a point through one object's Formants shows in the
    /// other, and the two stay equal.
    /// </summary>
    protected VoiceParams(VoiceParams original)
    {
        _voiceName = original._voiceName;
        _index = original._index;
        _gain = original._gain;
        _pitch = original._pitch;
        _attack = original._attack;
        _release = original._release;
        _style = original._style;
        _formants = original._formants;
        _levels = original._levels;
        _depth = original._depth;
        _waveform = original._waveform;
        _vibrato = original._vibrato;
        _tension = original._tension;
        _steps = original._steps;
        _volume = original._volume;
    }

    /// <summary>
    /// Returns all fifteen fields in declaration order, with the lists handed out as the same
    /// shared references.
    /// </summary>
    public void Deconstruct(out string voiceName, out int index, out float gain, out float pitch, out float attack, out float release, out string style, out List<CurvePoint>? Formant, out List<CurvePoint>? Level, out float depth, out string waveform, out float vibrato, out float tension, out int steps, out float volume)
    {
        voiceName = GetVoiceName();
        index = GetIndex();
        gain = GetGain();
        pitch = GetPitch();
        attack = GetAttack();
        release = GetRelease();
        style = GetStyle();
        Formant = Formants;
        Level = Levels;
        depth = GetDepth();
        waveform = GetWaveform();
        vibrato = GetVibrato();
        tension = GetTension();
        steps = GetSteps();
        volume = GetVolume();
    }
}
