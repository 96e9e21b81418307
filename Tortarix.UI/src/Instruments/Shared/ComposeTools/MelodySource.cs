namespace Tortarix.UI.Instruments.Shared.ComposeTools;

/// <summary>How REGENS gets a line: picked off the style menu (the song reads the theme back verbatim), built from the family's own chords (each chord lands in the measures that carry it), or wrung out of words, or nothing at all — a verbatim repeat of the standing green tiles (Melody's Background choice).</summary>
internal enum MelodySource { PickStyle, FromChords, DescribeInWords, Background }
