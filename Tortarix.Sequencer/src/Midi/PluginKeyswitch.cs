/*
 * Pairs a display title with a MIDI note number.
 */
using System.Runtime.CompilerServices;

namespace Tortarix.Sequencer.Midi;

public readonly record struct PluginKeyswitch(string Title, int Note);
