using Tortarix.Sequencer.Model;

namespace Tortarix.UI.Core.Services;

/// <summary>
/// One reversible edit applied to a pattern; Undo takes the same pattern Execute changed.
/// </summary>
internal interface IUndoCommand
{
    void Execute(Pattern pattern);
    void Undo(Pattern pattern);
}
