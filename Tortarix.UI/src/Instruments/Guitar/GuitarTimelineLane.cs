using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;
using Tortarix.Theory.Song;
using Tortarix.UI.Instruments.Shared;
using AvaloniaBrush = Avalonia.Media.IBrush;

namespace Tortarix.UI.Instruments.Guitar;

/// <summary>
/// Which strip is targeted — used by the Guitar tab's C / R / S shortcuts and
/// to dim the lanes that don't fit the active tool.
/// </summary>
internal enum GuitarTimelineLane { None, Ruler, Harmony, Chords, Strumming }
