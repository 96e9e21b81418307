/*
 * Builds a fixed table of audio effects, each a static EffectDescriptor holding its
 * AudioEffectSlot, display name, EffectLevel, EffectCategory, an array of MacroDescriptor
 * controls, a list of labels and a one-line description. Every macro here stores its value on a 0
 * to 1 scale and carries a separate display range, unit, logarithmic flag and number format, so
 * the stored value and the shown value are kept apart. All gathers nineteen of the descriptors in
 * a fixed order. BySlot indexes those plus Wah by slot for Get, and GetByCategory filters All.
 * Static initializers run top to bottom, so every descriptor must be declared above All and
 * BySlot.
 */
using Tortarix.Core.Effects;

namespace Tortarix.Audio.Effects;

/// <summary>
/// The full effect catalog — every <see cref="EffectDescriptor"/> in the game.
/// This is the single source of truth for effect slots, Basic/Advanced levels
/// and the macro controls each effect exposes to children.
/// </summary>
public static class EffectCatalog
{
    /// <summary>
    /// Compressor is an Instrument-level Shape effect with five macros and four entries in its
    /// label list. Defaults are written on the same 0 to 1 scale as Min and Max, not in the display
    /// unit: Attack's default is 0.0404040413f, which is below the 1 ms lower display bound and so
    /// cannot be a millisecond figure. Attack, Release and Key HPF are three of the six macros in
    /// the catalog marked IsLogarithmic; the other three are the Equalizer frequency knobs.
    /// Character is a Selector with three ToggleLabels, yet it still declares a "%" unit and a 0 to
    /// 100 display range, as the other Selectors here that set a unit do.
    /// </summary>
    public static EffectDescriptor Compressor { get; } = new(
        AudioEffectSlot.Compressor,
        "Compressor",
        EffectLevel.Instrument,
        EffectCategory.Shape,
        new MacroDescriptor[]
        {
            new(
                "Amount",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0.50f,
                Unit: "%",
                DisplayMin: 0,
                DisplayMax: 100,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "Character",
                MacroKind.Selector,
                Min: 0,
                Max: 1,
                Default: 0f,
                ToggleLabels: new[] { "Tight", "Punchy", "Auto" },
                Unit: "%",
                DisplayMin: 0,
                DisplayMax: 100,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "Attack",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0.0404040413f,
                Unit: "ms",
                DisplayMin: 1,
                DisplayMax: 100,
                IsLogarithmic: true,
                DisplayFormat: "0"),
            new(
                "Release",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0.0625f,
                Unit: "ms",
                DisplayMin: 20,
                DisplayMax: 500,
                IsLogarithmic: true,
                DisplayFormat: "0"),
            new(
                "Key HPF",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0.125f,
                Unit: "Hz",
                DisplayMin: 20,
                DisplayMax: 500,
                IsLogarithmic: true,
                DisplayFormat: "0"),
        },
        new[] { "Tight", "Punchy", "Glued", "Transparent" },
        "Evens out loud and quiet notes");

    /// <summary>
    /// Chorus follows the two-control pattern shared with Saturation and Bitcrusher: one
    /// effect-specific knob followed by a Mix control. In every descriptor that has a macro named
    /// "Mix", that macro is a MacroKind.Slider with a 0 to 100 % display range. Only two other
    /// Sliders appear in the catalog, Sidekick's Amount and Equalizer's Mid Q. Chorus's Mix
    /// defaults to 0.50 on the stored scale, and its Depth knob defaults to 0.30. Chorus is tagged
    /// EffectCategory.Color, so GetByCategory(EffectCategory.Color) returns it together with Tone,
    /// Phaser, Filter, Equalizer, GraphicEq and Pitch, in the order they appear in All.
    /// </summary>
    public static EffectDescriptor Chorus { get; } = new(
        AudioEffectSlot.Chorus,
        "Chorus",
        EffectLevel.Instrument,
        EffectCategory.Color,
        new MacroDescriptor[]
        {
            new(
                "Depth",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0.30f,
                Unit: "%",
                DisplayMin: 0,
                DisplayMax: 100,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "Mix",
                MacroKind.Slider,
                Min: 0,
                Max: 1,
                Default: 0.50f,
                Unit: "%",
                DisplayMin: 0,
                DisplayMax: 100,
                IsLogarithmic: false,
                DisplayFormat: "0"),
        },
        new[] { "Subtle", "Lush", "Ensemble", "Vintage" },
        "Thickens the sound like multiple players");

    /// <summary>
    /// Tone has a single macro, also named "Tone", whose display range runs from -6 to 6 dB. Its
    /// default of 0.50 sits at the midpoint of the stored 0 to 1 range. Its label list is
    /// Array.Empty&lt;string&gt;(), so any consumer of that list must handle zero entries. Tone,
    /// Equalizer, GraphicEq and Volume are the four descriptors whose label list is empty; all the
    /// others supply between three and seven labels.
    /// </summary>
    public static EffectDescriptor Tone { get; } = new(
        AudioEffectSlot.Tone,
        "Tone",
        EffectLevel.Instrument,
        EffectCategory.Color,
        new MacroDescriptor[]
        {
            new(
                "Tone",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0.50f,
                Unit: "dB",
                DisplayMin: -6,
                DisplayMax: 6,
                IsLogarithmic: false,
                DisplayFormat: "0"),
        },
        Array.Empty<string>(),
        "Makes the sound darker or brighter");

    /// <summary>
    /// Delay is the first Section-level descriptor in this file and belongs to the Space category,
    /// along with Reverb, StereoWidener and AutoPan. Its Time knob displays 50 to 1000 ms with
    /// IsLogarithmic set to false. The Compressor's millisecond knobs set that flag to true, so the
    /// logarithmic flag is chosen per macro and does not follow from the unit. Time and Feedback
    /// both default to 0.30 and Mix defaults to 0.40. Each of the three macros is declared with Min
    /// 0 and Max 1, like every other macro in the catalog.
    /// </summary>
    public static EffectDescriptor Delay { get; } = new(
        AudioEffectSlot.Delay,
        "Delay",
        EffectLevel.Section,
        EffectCategory.Space,
        new MacroDescriptor[]
        {
            new(
                "Time",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0.30f,
                Unit: "ms",
                DisplayMin: 50,
                DisplayMax: 1000,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "Feedback",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0.30f,
                Unit: "%",
                DisplayMin: 0,
                DisplayMax: 100,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "Mix",
                MacroKind.Slider,
                Min: 0,
                Max: 1,
                Default: 0.40f,
                Unit: "%",
                DisplayMin: 0,
                DisplayMax: 100,
                IsLogarithmic: false,
                DisplayFormat: "0"),
        },
        new[] { "Slap", "Echo", "Long Echo", "Tape" },
        "Repeating echoes of the sound");

    /// <summary>
    /// Reverb carries ten macros, more than any other descriptor: GraphicEq has eight, and
    /// Equalizer and Sidekick have seven each. Here Mix is the second macro, whereas in Chorus and
    /// Delay it comes last, so macro order differs from one descriptor to the next. Decay is the
    /// one macro besides Equalizer's Mid Q that uses the "0.0" DisplayFormat, which shows tenths
    /// across its 0.2 to 12 s range. Sync is a Toggle with two ToggleLabels and an empty unit, but
    /// it still keeps a 0 to 100 display range. The label list has six entries.
    /// </summary>
    public static EffectDescriptor Reverb { get; } = new(
        AudioEffectSlot.Reverb,
        "Reverb",
        EffectLevel.Section,
        EffectCategory.Space,
        new MacroDescriptor[]
        {
            new(
                "Size",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0.40f,
                Unit: "%",
                DisplayMin: 0,
                DisplayMax: 100,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "Mix",
                MacroKind.Slider,
                Min: 0,
                Max: 1,
                Default: 0.30f,
                Unit: "%",
                DisplayMin: 0,
                DisplayMax: 100,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "Decay",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0.30f,
                Unit: "s",
                DisplayMin: 0.2f,
                DisplayMax: 12f,
                IsLogarithmic: false,
                DisplayFormat: "0.0"),
            new(
                "Pre-delay",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0f,
                Unit: "ms",
                DisplayMin: 0,
                DisplayMax: 500,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "Damping",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0.50f,
                Unit: "%",
                DisplayMin: 0,
                DisplayMax: 100,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "Modulation",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0.50f,
                Unit: "%",
                DisplayMin: 0,
                DisplayMax: 100,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "Low Cut",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0f,
                Unit: "Hz",
                DisplayMin: 20,
                DisplayMax: 1000,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "Width",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0.50f,
                Unit: "%",
                DisplayMin: 0,
                DisplayMax: 100,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "Ducker",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0f,
                Unit: "%",
                DisplayMin: 0,
                DisplayMax: 100,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "Sync",
                MacroKind.Toggle,
                Min: 0,
                Max: 1,
                Default: 0f,
                ToggleLabels: new[] { "Free", "Sync" },
                Unit: "",
                DisplayMin: 0,
                DisplayMax: 100,
                IsLogarithmic: false,
                DisplayFormat: "0"),
        },
        new[] { "Bedroom", "Studio", "Hall", "Cathedral", "Plate", "Cave" },
        "Simulates the sound of a room or hall");

    /// <summary>
    /// Saturation is an Instrument-level Shape effect, alongside Compressor and Bitcrusher.
    /// GetByCategory(EffectCategory.Shape) returns Compressor, Sidekick, Saturation, Bitcrusher and
    /// Volume in that order, because the method filters All and keeps its ordering. It exposes two
    /// macros: a Drive knob defaulting to 0.30 and a Mix slider defaulting to 0.50, both shown on a
    /// 0 to 100 % range with the "0" format. The four entries in its label list are unrelated to
    /// its macros, because neither macro carries ToggleLabels.
    /// </summary>
    public static EffectDescriptor Saturation { get; } = new(
        AudioEffectSlot.Saturation,
        "Saturation",
        EffectLevel.Instrument,
        EffectCategory.Shape,
        new MacroDescriptor[]
        {
            new(
                "Drive",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0.30f,
                Unit: "%",
                DisplayMin: 0,
                DisplayMax: 100,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "Mix",
                MacroKind.Slider,
                Min: 0,
                Max: 1,
                Default: 0.50f,
                Unit: "%",
                DisplayMin: 0,
                DisplayMax: 100,
                IsLogarithmic: false,
                DisplayFormat: "0"),
        },
        new[] { "Warm", "Crunch", "Fuzz", "Tape" },
        "Adds warmth and grit to the sound");

    /// <summary>
    /// Bitcrusher has exactly the same macro layout as Saturation: one 0 to 100 % knob, Crush,
    /// defaulting to 0.40, followed by a Mix slider defaulting to 0.50. A caller that finds macros
    /// by position therefore sees the same two-slot shape for both effects. A caller that matches
    /// on the name "Mix" will find it in either one. Bitcrusher is Instrument-level and in the
    /// Shape category, and its label list has four entries.
    /// </summary>
    public static EffectDescriptor Bitcrusher { get; } = new(
        AudioEffectSlot.Bitcrusher,
        "Bitcrusher",
        EffectLevel.Instrument,
        EffectCategory.Shape,
        new MacroDescriptor[]
        {
            new(
                "Crush",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0.40f,
                Unit: "%",
                DisplayMin: 0,
                DisplayMax: 100,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "Mix",
                MacroKind.Slider,
                Min: 0,
                Max: 1,
                Default: 0.50f,
                Unit: "%",
                DisplayMin: 0,
                DisplayMax: 100,
                IsLogarithmic: false,
                DisplayFormat: "0"),
        },
        new[] { "Retro Console", "Lo-Fi Radio", "Glitch", "Telephone" },
        "Creates a retro, low-resolution sound");

    /// <summary>
    /// Phaser's Rate is shown as a 0 to 100 % value, whereas Wah's Rate uses Hz over 0.2 to 6. The
    /// same macro name therefore carries different units and ranges from effect to effect, and a
    /// display lookup has to go through the macro's own Unit, DisplayMin and DisplayMax rather than
    /// through its name. Phaser has three macros (Rate, Depth and Mix), is Instrument-level with
    /// EffectCategory.Color, and has four entries in its label list.
    /// </summary>
    public static EffectDescriptor Phaser { get; } = new(
        AudioEffectSlot.Phaser,
        "Phaser",
        EffectLevel.Instrument,
        EffectCategory.Color,
        new MacroDescriptor[]
        {
            new(
                "Rate",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0.30f,
                Unit: "%",
                DisplayMin: 0,
                DisplayMax: 100,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "Depth",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0.50f,
                Unit: "%",
                DisplayMin: 0,
                DisplayMax: 100,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "Mix",
                MacroKind.Slider,
                Min: 0,
                Max: 1,
                Default: 0.50f,
                Unit: "%",
                DisplayMin: 0,
                DisplayMax: 100,
                IsLogarithmic: false,
                DisplayFormat: "0"),
        },
        new[] { "Slow Sweep", "Fast Jet", "Subtle", "Deep" },
        "Sweeping filter that adds movement");

    /// <summary>
    /// StereoWidener has a single Width knob and is the only macro in the catalog whose DisplayMax
    /// is 200 % instead of 100 %. Its default of 0.50 is the midpoint of the stored range. The
    /// display name is "Stereo Widener" with a space, while the property and the slot are both
    /// StereoWidener, so a lookup by the Name string needs the spaced form. Its label list has
    /// three entries, one of which is "Mono".
    /// </summary>
    public static EffectDescriptor StereoWidener { get; } = new(
        AudioEffectSlot.StereoWidener,
        "Stereo Widener",
        EffectLevel.Section,
        EffectCategory.Space,
        new MacroDescriptor[]
        {
            new(
                "Width",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0.50f,
                Unit: "%",
                DisplayMin: 0,
                DisplayMax: 200,
                IsLogarithmic: false,
                DisplayFormat: "0"),
        },
        new[] { "Subtle", "Wide", "Mono" },
        "Controls how wide the sound feels");

    /// <summary>
    /// <b>Maestro Auto-Pan</b> — <c>AudioEffectSlot.AutoPan</c>, Advanced.
    /// Macros: Rate, Depth.
    /// </summary>
    public static EffectDescriptor AutoPan { get; } = new(
        AudioEffectSlot.AutoPan,
        "Auto-Pan",
        EffectLevel.Section,
        EffectCategory.Space,
        new MacroDescriptor[]
        {
            new(
                "Rate",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0.3f,
                Unit: "%",
                DisplayMin: 0,
                DisplayMax: 100,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "Depth",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0.5f,
                Unit: "%",
                DisplayMin: 0,
                DisplayMax: 100,
                IsLogarithmic: false,
                DisplayFormat: "0"),
        },
        new[] { "Gentle Sway", "Fast Tremolo", "Wide Sweep" },
        "Moves the sound left and right automatically");

    /// <summary>
    /// Vinyl is a Section-level descriptor in the Character category, a category it shares with
    /// Scratch and Gate. GetByCategory(EffectCategory.Character) yields Vinyl, Scratch and Gate in
    /// that order, following their positions near the end of All. Its three knobs, Crackle, Hiss
    /// and Warmth, default to 0.30, 0.20 and 0.40. Vinyl has no Mix macro, so code that looks a Mix
    /// control up by name must handle its absence here. The label list holds four entries.
    /// </summary>
    public static EffectDescriptor Vinyl { get; } = new(
        AudioEffectSlot.Vinyl,
        "Vinyl",
        EffectLevel.Section,
        EffectCategory.Character,
        new MacroDescriptor[]
        {
            new(
                "Crackle",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0.30f,
                Unit: "%",
                DisplayMin: 0,
                DisplayMax: 100,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "Hiss",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0.20f,
                Unit: "%",
                DisplayMin: 0,
                DisplayMax: 100,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "Warmth",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0.40f,
                Unit: "%",
                DisplayMin: 0,
                DisplayMax: 100,
                IsLogarithmic: false,
                DisplayFormat: "0"),
        },
        new[] { "Dusty Record", "Old Radio", "Tape Deck", "Gramophone" },
        "Lo-fi vinyl record atmosphere");

    /// <summary>
    /// Filter's Cutoff defaults to 1f, the top of the stored range, while Resonance defaults to 0f,
    /// the bottom. Cutoff displays 20 to 20000 Hz, the widest display span in the catalog. Mode is
    /// a Selector with three ToggleLabels and the default 0f. Two of those labels, "High-Pass" and
    /// "Band-Pass", also appear among the six entries of Filter's label list, so the Mode labels
    /// and the label list are separate arrays that happen to share strings. Filter is Section-level
    /// and in the Color category.
    /// </summary>
    public static EffectDescriptor Filter { get; } = new(
        AudioEffectSlot.Filter,
        "Filter",
        EffectLevel.Section,
        EffectCategory.Color,
        new MacroDescriptor[]
        {
            new(
                "Cutoff",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 1f,
                Unit: "Hz",
                DisplayMin: 20,
                DisplayMax: 20000,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "Resonance",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0f,
                Unit: "%",
                DisplayMin: 0,
                DisplayMax: 100,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "Mix",
                MacroKind.Slider,
                Min: 0,
                Max: 1,
                Default: 0.50f,
                Unit: "%",
                DisplayMin: 0,
                DisplayMax: 100,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "Mode",
                MacroKind.Selector,
                Min: 0,
                Max: 1,
                Default: 0f,
                ToggleLabels: new[] { "Low-Pass", "High-Pass", "Band-Pass" },
                Unit: "%",
                DisplayMin: 0,
                DisplayMax: 100,
                IsLogarithmic: false,
                DisplayFormat: "0"),
        },
        new[] { "Dark", "Telephone", "Sweep", "Resonant", "High-Pass", "Band-Pass" },
        "Low-, high- or band-pass filter for sweeps and tone shaping");

    /// <summary>
    /// <b>Maestro Wah</b> — <c>AudioEffectSlot.Wah</c>, Basic.
    /// Macros: Rate, Depth, Mix.
    /// </summary>
    public static EffectDescriptor Wah { get; } = new(
        AudioEffectSlot.Wah,
        "Wah",
        EffectLevel.Instrument,
        EffectCategory.Color,
        new MacroDescriptor[]
        {
            new(
                "Rate",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0.15f,
                Unit: "Hz",
                DisplayMin: 0.2f,
                DisplayMax: 6f,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "Depth",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0.7f,
                Unit: "%",
                DisplayMin: 0,
                DisplayMax: 100,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "Mix",
                MacroKind.Slider,
                Min: 0,
                Max: 1,
                Default: 0.85f,
                Unit: "%",
                DisplayMin: 0,
                DisplayMax: 100,
                IsLogarithmic: false,
                DisplayFormat: "0"),
        },
        new[] { "Boomerang", "Funky", "Subtle", "Cry Baby" },
        "Auto-wah filter sweep (Maestro Boomerang)");

    /// <summary>
    /// <b>Maestro Pitch</b> — <c>AudioEffectSlot.Pitch</c>, Basic.
    /// Macros: Shift, Fine, Mix.
    /// </summary>
    public static EffectDescriptor Pitch { get; } = new(
        AudioEffectSlot.Pitch,
        "Pitch",
        EffectLevel.Instrument,
        EffectCategory.Color,
        new MacroDescriptor[]
        {
            new(
                "Shift",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0.50f,
                Unit: "st",
                DisplayMin: -12,
                DisplayMax: 12,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "Fine",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0.50f,
                Unit: "cents",
                DisplayMin: -50,
                DisplayMax: 50,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "Mix",
                MacroKind.Slider,
                Min: 0,
                Max: 1,
                Default: 0.50f,
                Unit: "%",
                DisplayMin: 0,
                DisplayMax: 100,
                IsLogarithmic: false,
                DisplayFormat: "0"),
        },
        new[] { "Octave Up", "Octave Down", "Fifth Up", "Detune" },
        "Shifts the pitch up or down");

    /// <summary>
    /// <b>Maestro Volume</b> — <c>AudioEffectSlot.Volume</c>, Advanced.
    /// Macro: Gain.
    /// </summary>
    public static EffectDescriptor Volume { get; } = new(
        AudioEffectSlot.Volume,
        "Volume",
        EffectLevel.Section,
        EffectCategory.Shape,
        new MacroDescriptor[]
        {
            new(
                "Gain",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0.75f,
                Unit: "dB",
                DisplayMin: -18,
                DisplayMax: 6,
                IsLogarithmic: false,
                DisplayFormat: "0"),
        },
        Array.Empty<string>(),
        "Controls the overall loudness of the track");

    /// <summary>
    /// <b>Maestro Sidekick</b> — <c>AudioEffectSlot.Sidekick</c>, Advanced.
    /// Macros: Curve, Rate, Amount and the four custom-curve lane levels.
    /// </summary>
    public static EffectDescriptor Sidekick { get; } = new(
        AudioEffectSlot.Sidekick,
        "Sidekick",
        EffectLevel.Section,
        EffectCategory.Shape,
        new MacroDescriptor[]
        {
            new(
                "Curve",
                MacroKind.Selector,
                Min: 0,
                Max: 1,
                Default: 0f,
                ToggleLabels: new[] { "Quarter Pulse", "Eighth Pulse", "Off-Beat Push", "Long Tail", "Sine Wobble", "Reverse Hit", "Custom" },
                Unit: "%",
                DisplayMin: 0,
                DisplayMax: 100,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "Rate",
                MacroKind.Selector,
                Min: 0,
                Max: 1,
                Default: 0.2f,
                ToggleLabels: new[] { "1/2", "1/4", "1/8", "1/8d", "1/8t", "1/16" },
                Unit: "%",
                DisplayMin: 0,
                DisplayMax: 100,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "Amount",
                MacroKind.Slider,
                Min: 0,
                Max: 1,
                Default: 0.7f,
                Unit: "%",
                DisplayMin: 0,
                DisplayMax: 100,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "CustomY0",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0f,
                Unit: "%",
                DisplayMin: 0,
                DisplayMax: 100,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "CustomY1",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0.4f,
                Unit: "%",
                DisplayMin: 0,
                DisplayMax: 100,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "CustomY2",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0.8f,
                Unit: "%",
                DisplayMin: 0,
                DisplayMax: 100,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "CustomY3",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 1f,
                Unit: "%",
                DisplayMin: 0,
                DisplayMax: 100,
                IsLogarithmic: false,
                DisplayFormat: "0"),
        },
        new[] { "Quarter Pulse", "Eighth Pulse", "Off-Beat Push", "Long Tail", "Sine Wobble", "Reverse Hit", "Custom" },
        "Pumps the volume in time with the beat — kick-and-bass groove without routing");

    /// <summary>
    /// <b>Maestro Gate</b> — <c>AudioEffectSlot.Gate</c>, Advanced.
    /// Macros: Rate, Depth, Mix.
    /// </summary>
    public static EffectDescriptor Gate { get; } = new(
        AudioEffectSlot.Gate,
        "Gate",
        EffectLevel.Section,
        EffectCategory.Character,
        new MacroDescriptor[]
        {
            new(
                "Rate",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0.40f,
                Unit: "%",
                DisplayMin: 0,
                DisplayMax: 100,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "Depth",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0.80f,
                Unit: "%",
                DisplayMin: 0,
                DisplayMax: 100,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "Mix",
                MacroKind.Slider,
                Min: 0,
                Max: 1,
                Default: 0.70f,
                Unit: "%",
                DisplayMin: 0,
                DisplayMax: 100,
                IsLogarithmic: false,
                DisplayFormat: "0"),
        },
        new[] { "House Chop", "Half-Time Pulse", "Trance Gate", "Glitch" },
        "Rhythmic volume chop — automate Rate for evolving stutters");

    /// <summary>
    /// Equalizer's display name is "EQ", not the property name, so anything matching on Name must
    /// use that string. Its first three knobs, Low, Mid and High, share a -12 to 12 dB range with
    /// 0.50 defaults, which puts each at the middle of its stored range. The three frequency knobs
    /// (Low Freq, Mid Freq and High Freq) are logarithmic, each over its own Hz band. Mid Q is a
    /// Slider with an empty unit and the "0.0" format, so it shows tenths between 0.3 and 3. The
    /// label list is empty.
    /// </summary>
    public static EffectDescriptor Equalizer { get; } = new(
        AudioEffectSlot.Equalizer,
        "EQ",
        EffectLevel.Instrument,
        EffectCategory.Color,
        new MacroDescriptor[]
        {
            new(
                "Low",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0.50f,
                Unit: "dB",
                DisplayMin: -12,
                DisplayMax: 12,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "Mid",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0.50f,
                Unit: "dB",
                DisplayMin: -12,
                DisplayMax: 12,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "High",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0.50f,
                Unit: "dB",
                DisplayMin: -12,
                DisplayMax: 12,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "Low Freq",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0.40f,
                Unit: "Hz",
                DisplayMin: 40,
                DisplayMax: 400,
                IsLogarithmic: true,
                DisplayFormat: "0"),
            new(
                "Mid Freq",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0.46f,
                Unit: "Hz",
                DisplayMin: 200,
                DisplayMax: 6400,
                IsLogarithmic: true,
                DisplayFormat: "0"),
            new(
                "Mid Q",
                MacroKind.Slider,
                Min: 0,
                Max: 1,
                Default: 0.15f,
                Unit: "",
                DisplayMin: 0.3f,
                DisplayMax: 3f,
                IsLogarithmic: false,
                DisplayFormat: "0.0"),
            new(
                "High Freq",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0.67f,
                Unit: "Hz",
                DisplayMin: 2000,
                DisplayMax: 16000,
                IsLogarithmic: true,
                DisplayFormat: "0"),
        },
        Array.Empty<string>(),
        "Shapes the low, mid, and high frequencies of the channel");

    /// <summary>
    /// <b>Graphic EQ</b> — <c>AudioEffectSlot.GraphicEq</c>, Basic. One macro
    /// per fixed band (31 Hz through 13 kHz, log-spaced), each an independent
    /// cut/boost knob.
    /// </summary>
    public static EffectDescriptor GraphicEq { get; } = new(
        AudioEffectSlot.GraphicEq,
        "Graphic EQ",
        EffectLevel.Instrument,
        EffectCategory.Color,
        new MacroDescriptor[]
        {
            new(
                "31 Hz",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0.50f,
                Unit: "dB",
                DisplayMin: -12,
                DisplayMax: 12,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "73 Hz",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0.50f,
                Unit: "dB",
                DisplayMin: -12,
                DisplayMax: 12,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "173 Hz",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0.50f,
                Unit: "dB",
                DisplayMin: -12,
                DisplayMax: 12,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "411 Hz",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0.50f,
                Unit: "dB",
                DisplayMin: -12,
                DisplayMax: 12,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "974 Hz",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0.50f,
                Unit: "dB",
                DisplayMin: -12,
                DisplayMax: 12,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "2.3 kHz",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0.50f,
                Unit: "dB",
                DisplayMin: -12,
                DisplayMax: 12,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "5.5 kHz",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0.50f,
                Unit: "dB",
                DisplayMin: -12,
                DisplayMax: 12,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "13 kHz",
                MacroKind.Knob,
                Min: 0,
                Max: 1,
                Default: 0.50f,
                Unit: "dB",
                DisplayMin: -12,
                DisplayMax: 12,
                IsLogarithmic: false,
                DisplayFormat: "0"),
        },
        Array.Empty<string>(),
        "Eight frequency bands — give each track its own space in the mix");

    /// <summary>
    /// Scratch is the last descriptor and the one whose five macros are all Selectors with empty
    /// units. Their ToggleLabels counts are 3, 3, 4, 6 and 4, and Blend's default, 0.6666667f, is
    /// the float written for two thirds. Any new descriptor must be declared above All, because a
    /// property declared below it is still null when All is built, and ToDictionary would then fail
    /// on d.Slot during type initialization. Two descriptors sharing one slot also make
    /// ToDictionary throw. A slot missing from BySlot makes Get throw KeyNotFoundException, and a
    /// descriptor reachable only through BySlot, as Wah is, never appears in All or GetByCategory.
    /// </summary>
    public static EffectDescriptor Scratch { get; } = new(
        AudioEffectSlot.Scratch,
        "Scratch",
        EffectLevel.Section,
        EffectCategory.Character,
        new MacroDescriptor[]
        {
            new(
                "Speed",
                MacroKind.Selector,
                Min: 0,
                Max: 1,
                Default: 0.5f,
                ToggleLabels: new[] { "Slow", "Medium", "Fast" },
                Unit: "",
                DisplayMin: 0,
                DisplayMax: 100,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "Every",
                MacroKind.Selector,
                Min: 0,
                Max: 1,
                Default: 0f,
                ToggleLabels: new[] { "1 beat", "2 beats", "1 bar" },
                Unit: "",
                DisplayMin: 0,
                DisplayMax: 100,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "Style",
                MacroKind.Selector,
                Min: 0,
                Max: 1,
                Default: 0f,
                ToggleLabels: new[] { "Baby", "Chirp", "Transformer", "Scribble" },
                Unit: "",
                DisplayMin: 0,
                DisplayMax: 100,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "Depth",
                MacroKind.Selector,
                Min: 0,
                Max: 1,
                Default: 0.6f,
                ToggleLabels: new[] { "Off", "Subtle", "Light", "Steady", "Heavy", "Wild" },
                Unit: "",
                DisplayMin: 0,
                DisplayMax: 100,
                IsLogarithmic: false,
                DisplayFormat: "0"),
            new(
                "Blend",
                MacroKind.Selector,
                Min: 0,
                Max: 1,
                Default: 0.6666667f,
                ToggleLabels: new[] { "Off", "Hint", "Half", "Full" },
                Unit: "",
                DisplayMin: 0,
                DisplayMax: 100,
                IsLogarithmic: false,
                DisplayFormat: "0"),
        },
        new[] { "Baby", "Transformer Cuts", "Wild Scribble" },
        "DJ turntable scratch, locked to the beat");

    /// <summary>The Maestro Line, in catalog order.</summary>
    public static IReadOnlyList<EffectDescriptor> All { get; } = new[]
    {
        Compressor,
        Sidekick,
        Saturation,
        Bitcrusher,
        Tone,
        Equalizer,
        GraphicEq,
        Phaser,
        Chorus,
        Pitch,
        Filter,
        StereoWidener,
        AutoPan,
        Delay,
        Reverb,
        Vinyl,
        Scratch,
        Gate,
        Volume,
    };

    // One descriptor per slot value — keep this dictionary in lockstep with the
    // enum when effects are added.
    private static readonly Dictionary<AudioEffectSlot, EffectDescriptor> BySlot =
        All.Concat(new[] { Wah }).ToDictionary(d => d.Slot);

    /// <summary>Returns the descriptor for an effect slot.</summary>
    public static EffectDescriptor Get(AudioEffectSlot slot) => BySlot[slot];

    /// <summary>Effects in a display category.</summary>
    public static IEnumerable<EffectDescriptor> GetByCategory(EffectCategory category) =>
        All.Where(d => d.Category == category);
}
