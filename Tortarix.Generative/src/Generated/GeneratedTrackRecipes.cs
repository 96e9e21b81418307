/*
 * Holds a fixed, ordered catalogue of recipe instances, built once when the class initializes: two
 * standalone recipes, four TextureRecipe wrappers that each pair an id, display name and
 * description with a strategy object, and five ScriptRecipe entries that carry their script source
 * inline. Default and Find both read this single list. Position zero therefore also serves as the
 * default. Stored ids resolve back to instances by exact match, so a host can list All for display
 * and later turn a saved id back into a recipe.
 */
using Tortarix.Generative.Texture;

namespace Tortarix.Generative.Generated;

/// <summary>The built-in recipes a host may list.</summary>
public static class GeneratedTrackRecipes
{
    /// <summary>
    /// Reads All each time it is called, so it returns whatever currently sits first
    /// (AtmosphereRecipe); reordering the list changes the default. Being a getter rather than a
    /// stored field, it does not depend on All being declared earlier.
    /// </summary>
    public static IGeneratedTrackRecipe Default => All[0];

    /// <summary>
    /// A null id returns null without scanning. Otherwise it returns the first recipe whose Id is
    /// equal under ordinal, case-sensitive string equality, and null for an unknown id. For
    /// example, "texture:bed" finds the BedStrategy entry while "Texture:bed" finds nothing. If two
    /// entries shared an id, the earlier one would win.
    /// </summary>
    public static IGeneratedTrackRecipe? Find(string? id) =>
        id is null ? null : All.FirstOrDefault(r => r.Id == id);

    /// <summary>Built-ins, the default first.</summary>
    public static IReadOnlyList<IGeneratedTrackRecipe> All { get; } =
    [
        new AtmosphereRecipe(),
        new SubPadRecipe(),
        new TextureRecipe("texture:shimmer", "Shimmer (texture)",
            "Air above a thin-sounding track — a soft colour tone on each of its attacks, placed where the mix has room.",
            new ShimmerStrategy()),
        new TextureRecipe("texture:bed", "Bed (texture)",
            "Weight under a thin-sounding track — a sustained root that holds through each chord, like doubling it with a synth.",
            new BedStrategy()),
        new TextureRecipe("texture:ambience", "Ambience (texture)",
            "Atmosphere around the part — one long, very soft note per phrase. Needs an instrument with a slow attack.",
            new AmbienceStrategy()),
        new TextureRecipe("texture:gap-fill", "Gap fill (texture)",
            "Short plucks in the holes your track leaves. Unlike the other textures this is heard as a second part, not a fuller sound.",
            new GapFillStrategy()),
        new ScriptRecipe(
            "script:octave-shimmer",
            "Octave shimmer (script)",
            "A soft shimmer an octave above the master — the atmosphere idea, as an editable script.",
            """
            # Atmosphere: a soft shimmer one octave above each note the master plays.
            on source_note
                emit_note(source_pitch + 12, source_beat, source_length, source_velocity * 0.5)
            end
            """),
        new ScriptRecipe(
            "script:open-shimmer",
            "Open shimmer (script)",
            "A shimmer an octave up, moved to wherever the rest of your mix still has room.",
            """
            # A shimmer an octave up — moved into a register the rest of the mix leaves open,
            # so it adds air instead of piling onto an octave that is already full.
            on source_note
                var pitch = place_open(source_pitch + 12)
                emit_note(pitch, source_beat, source_length, source_velocity * 0.5)
            end
            """),
        new ScriptRecipe(
            "script:fifth-above",
            "Fifth above (script)",
            "A parallel fifth above each master note.",
            """
            # A fifth above each master note (7 semitones up).
            on source_note
                emit_note(source_pitch + 7, source_beat, source_length, source_velocity * 0.6)
            end
            """),
        new ScriptRecipe(
            "script:octave-stack",
            "Octave stack (script)",
            "Two octaves stacked above the master for a wide, airy doubling.",
            """
            # Two octaves stacked above each master note for a wide, airy doubling.
            on source_note
                emit_note(source_pitch + 12, source_beat, source_length, source_velocity * 0.5)
                emit_note(source_pitch + 24, source_beat, source_length, source_velocity * 0.35)
            end
            """),
        new ScriptRecipe(
            "script:delayed-echo",
            "Delayed echo (script)",
            "An echo a fifth above, one beat later and softer.",
            """
            # An echo a fifth above, one beat later and softer.
            on source_note
                emit_note(source_pitch + 7, source_beat + 1, source_length, source_velocity * 0.4)
            end
            """),
    ];
}
