/*
 * Four tiers with no string converter; Hosted is the default.
 */
namespace Tortarix.Core;

public enum Tier
{
    Hosted,
    Linked,
    Community,
    Free
}
