using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Tortarix.Genre;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;
using AvaloniaBrush = Avalonia.Media.IBrush;

namespace Tortarix.UI.Harmony.Melody;

/// <summary>Which ring a Circle-of-Fifths chord pick came from.</summary>
public enum CircleRing { Major, Minor }
