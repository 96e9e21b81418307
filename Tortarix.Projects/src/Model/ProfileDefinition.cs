/*
 * Named profile with an enabled flag; the preset name and the parameter map default to null.
 */
using System.Collections.Generic;

namespace Model;

internal record ProfileDefinition(
    string Name,
    bool Enabled,
    string PresetName = null,
    Dictionary<string, Effect> Parameters = null);
