namespace Tortarix.UI.Core.Services;

/// <summary>
/// Registered for the generated-MIDI routing, which takes it as a constructor argument; no member
/// of it is used anywhere yet.
/// </summary>
internal sealed class SectionDataService
{
}
