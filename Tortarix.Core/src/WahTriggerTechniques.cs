/*
 * A flag set of trigger techniques; the powers of two combine with OR.
 */
namespace Tortarix;

[Flags]
public enum WahTriggerTechniques
{
    None = 0,
    Open = 1,
    Muted = 2,
    Held = 4,
    Slap = 8,
}
