using System.Collections.Immutable;
using Tortarix.Generative.Arrangement;
using Tortarix.Generative.Composed;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Harmony.Style;
using Tortarix.UI.Studio.Projects;

namespace Tortarix.UI.Harmony.Arrangement;

/// <summary>
/// The song-level arrangement. The roles and lengths are the user's — the form outline — so the
/// service exposes the plan <i>for</i> the sections rather than a plan the sections are read off:
/// the full plan for the panel, and a section's own slice of it for the body the mix switch builds
/// and for the section's bar count.
/// </summary>
internal sealed class SongArrangementService(
    CompositionService composition,
    GenreService genre,
    ProjectService project)
{
    /// <summary>The sections, in order, paired with the arrangement planned for them as-is.</summary>
    public ArrangementPlan Build()
    {
        System.Collections.Generic.IReadOnlyList<Tortarix.Projects.SectionRegion> regions = composition.Sections;
        Tortarix.Genre.Model.GenreProfile profile = genre.ActiveGenre ?? Tortarix.Genre.Model.GenreProfile.Neutral;
        // The form is taken straight from the user's section roles and bar lengths, in section
        // order, so plan section i lines up with composition section i.
        var form = regions.Select(region => new FormSection { Role = region.Role, Bars = region.LengthBars }).ToImmutableArray();
        long songTicks = regions.Sum(region => region.LengthTicks);
        // With no project properties the seed falls back to 0, so the same form and genre always
        // plan the same way.
        int seed = project.Project.PropertiesOrNull?.Get(Tortarix.Projects.ProjectProperties.ArrangementSeed, 0) ?? 0;
        return ArrangementPlanner.Plan(form, profile, songTicks, seed);
    }

    /// <summary>The plan of one section typed on its own, or <c>null</c> when it does not belong to the sections.</summary>
    public ArrangementPlan? SliceFor(Tortarix.Projects.SectionRegion section)
    {
        System.Collections.Generic.IReadOnlyList<Tortarix.Projects.SectionRegion> all = composition.Sections;
        // The index is found by Id rather than by reference, so a section object that is a
        // different instance with the same Id still matches.
        int index = -1;
        for (int i = 0; i < all.Count; i++)
        {
            if (all[i].Id == section.Id) { index = i; break; }
        }
        if (index < 0) return null;

        // The whole song is planned and then sliced, so the section gets the plan it has in
        // context, not one planned as if it stood alone.
        ArrangementPlan plan = Build();
        SectionPlan? slice = plan.SectionAt(index);
        // Only Sections is replaced, so the slice keeps every other plan-level value of the full
        // plan.
        return slice is null ? null : plan with { Sections = [slice] };
    }
}
