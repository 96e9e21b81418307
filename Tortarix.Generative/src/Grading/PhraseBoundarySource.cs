/*
 * Four kinds of evidence that can mark where a phrase ends.
 */
namespace Tortarix.Generative.Grading;

public enum PhraseBoundarySource
{
    SectionEdge,
    RestGap,
    AgogicLongNote,
    CadenceChange,
}
