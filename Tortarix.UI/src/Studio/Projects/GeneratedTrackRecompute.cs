using Tortarix.Generative.Generated;
using Tortarix.Projects;
using Tortarix.Sequencer.Model;

namespace Tortarix.UI.Studio.Projects;

/// <summary>
/// Fills a generated track from its master: one pattern per master placement, at the same start,
/// holding what the track's recipe (or its script, when one is set) makes of that placement.
/// </summary>
internal static class GeneratedTrackRecompute
{
    public static void Rebuild(Project project, Track generated)
    {
        if (generated.Derivation is not GeneratedDerivation derivation) return;
        generated.ClearPlacements();
        var master = project.Tracks.FirstOrDefault(t => t.Id == derivation.SourceTrackId);
        if (master is null) return;

        IGeneratedTrackRecipe recipe = string.IsNullOrWhiteSpace(derivation.Script)
            ? GeneratedTrackRecipes.Find(derivation.RecipeId) ?? GeneratedTrackRecipes.Default
            : new ScriptRecipe(derivation.Script);

        foreach (var placement in master.Placements)
        {
            var result = recipe.Generate(ContextFor(project, generated, placement));
            var pattern = new Pattern(placement.Pattern.Name + " — " + recipe.DisplayName, placement.LengthTicks);
            // A muted result leaves the clip silent.
            if (!result.Muted)
            {
                foreach (var note in result.Notes)
                    pattern.AddNote(note);
            }
            generated.AddPlacement(new PatternPlacement(pattern, placement.StartTick));
        }
    }

    /// <summary>The recipe input for one master placement: its notes, and the key and chords under it.</summary>
    public static GeneratedTrackContext ContextFor(Project project, Track generated, PatternPlacement placement)
    {
        long start = placement.StartTick;
        long end = placement.EndTick;
        var chords = project.Chords.SlotsInRange(start, end)
            .Select(s => new HarmonicSlot(s.Chord, Math.Max(s.StartTick, start) - start,
                Math.Min(s.EndTick, end) - Math.Max(s.StartTick, start)))
            .ToList();
        return new GeneratedTrackContext
        {
            MasterNotes = (placement.Pattern as Pattern)?.Events ?? [],
            LengthTicks = placement.LengthTicks,
            Key = project.Key,
            Chords = chords,
            Seed = (generated.Derivation as GeneratedDerivation)?.Seed ?? 0,
        };
    }
}
