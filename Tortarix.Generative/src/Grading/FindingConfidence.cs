/*
 * Three ordered confidence levels, Low through High, with values 0 to 2.
 */
namespace Tortarix.Generative.Grading;

public enum FindingConfidence
{
    Low,
    Medium,
    High,
}
