namespace Tortarix.UI.Instruments.Shared.ComposeTools;

/// <summary>
/// How a harmony passage flows from each chord to the next —
/// orthogonal to the organ instrument / rhythm pick. A style that
/// articulates its own motion (arpeggio broken-chord partials,
/// Batucada strums) ignores the rhythm; one that sustains a voicing
/// across its column takes the rhythm's subdivision.
/// </summary>
internal enum ChordRhythmStyle { Block, Strum, Arpeggio, GenreGroove, OrganComping }
