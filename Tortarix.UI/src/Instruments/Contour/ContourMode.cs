using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Tortarix.Theory.Core;

namespace Tortarix.UI.Instruments.Contour;

/// <summary>Which mode the Contours tab picks chord/note voicings in.</summary>
internal enum ContourMode { Notes, Chords }
