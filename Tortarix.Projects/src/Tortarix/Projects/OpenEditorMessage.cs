/*
 * Pairs a section region with a track as an immutable message that compares by value.
 */
using Tortarix.Sequencer.Model;

namespace Tortarix.Projects;

public readonly record struct OpenEditorMessage(SectionRegion Section, Track Track);
