/*
 * Drum kit choices; with no string converter, System.Text.Json writes them as integers.
 */
namespace Tortarix.Core;

public enum DrumKit
{
    Standard,
    Room,
    Power,
    Electronic,
    Tr808,
    Tr909,
    Jazz,
    Brush,
    Orchestra,
    Sfx,
}
