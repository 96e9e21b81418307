/*
 * Parse turns source text into a script tree once, and each Run hands that stored tree and a track
 * context to the interpreter, returning notes, a mute flag and log lines.
 */
using System.Collections.Generic;
using Tortarix.Generative.Generated;

namespace Tortarix.Generative.Scripting;

public sealed record ScriptRunResult(
    IReadOnlyList<Tortarix.Sequencer.Model.NoteEvent> Notes,
    bool Muted,
    IReadOnlyList<string> Log);

public sealed class GeneratorScript
{
    private readonly ScriptNode _node;

    /// <summary>
    /// Private, so Parse is the only way to create an instance.
    /// </summary>
    private GeneratorScript(ScriptNode node)
    {
        _node = node;
    }

    public static GeneratorScript Parse(string source)
    {
        return new GeneratorScript(Parser.Parse(source));
    }

    public ScriptRunResult Run(GeneratedTrackContext context)
    {
        return Interpreter.Run(_node, context);
    }
}
