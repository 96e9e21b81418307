/*
 * Six handler kinds a script's on blocks can name, e.g. SourceNote.
 */
namespace Tortarix.Generative.Scripting;

internal enum HandlerKind { Init, Bar, Beat, SourceNote, SourceChord, HarmonicChord }
