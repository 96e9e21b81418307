namespace Tortarix.UI.Song.Mix;

/// <summary>
/// Which interactive zone of a <see cref="MixWidget"/> a pixel lands on. The
/// <c>To*Down / To*Move / To*Up</c> triple at the bottom of the widget tells
/// a caller what to do at each phase of a press-drag-release cycle.
///
/// Most callers only care about <see cref="None"/>, <see cref="Toggle"/> and
/// the instrument <see cref="Volume"/> — the three single-press actions
/// REGENS / EXPRESS / QUICK understand. <see cref="Strip"/> is the whole
/// instrument footer: hit anywhere on it is a VU-meter holder (press and
/// hold, both column values go red) and nothing else. <see cref="Strip"/> and
/// <see cref="InstrumentSettings"/> fall through to <see cref="None"/> on the
/// REGENS / EXPRESS / QUICK paths; only Melody's expanded panel uses them.
/// </summary>
internal enum HitZone
{
    /// <summary>
    /// Off every zone; the press does nothing.
    /// </summary>
    None,
    Toggle,
    /// <summary>
    /// Press and hold shows the VU meter; on the REGENS, EXPRESS and QUICK paths this falls back to
    /// None.
    /// </summary>
    Strip,
    /// <summary>
    /// Used only by Melody's expanded panel; elsewhere it falls back to None.
    /// </summary>
    InstrumentSettings,
    /// <summary>
    /// The instrument volume, one of the three single-press zones most callers handle.
    /// </summary>
    Volume,

    /// <summary>M — mute this instrument in the mix. Both styles of footer are for instruments only (melody, drums, guitar): REGENS draws one solo button per instrument, QUICK one button per whole column of instruments. Melody's expanded panel wires no M button, so this zone is inert there.</summary>
    Mute,

    /// <summary>S — solo this instrument. Same footer layouts as Mute.</summary>
    Solo,

    /// <summary>⚙ — select this track; lands on <see cref="MixWidget.SettingsHitTapped"/>.</summary>
    Settings,

    /// <summary>ƒx — instrument effects for the selected (LCD) track; lands on <see cref="MixWidget.EffectsHitTapped"/>.</summary>
    Effects,

    /// <summary>+ — the grid's trailing new-track cell (Melody's panel hands this to its own add button): append a track of the selected track's kind and wire its instrument.</summary>
    AddTrack,

    /// <summary>M — the master strip's master-effects FX input; lands on <see cref="MixWidget.MasterEffectsHitTapped"/>.</summary>
    MasterEffects
}
