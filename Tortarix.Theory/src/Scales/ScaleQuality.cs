/*
 * Two scale qualities, where Major (0) is the enum's default value.
 */
namespace Tortarix.Theory.Scales;

public enum ScaleQuality
{
    Major,
    Minor
}
