using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Tortarix.Core;
using Tortarix.Sequencer.Model;

namespace Tortarix.UI.Instruments.Drums;

/// <summary>
/// The layer a drum grid row belongs to.
/// </summary>
internal enum DrumLayerKind { Groove, Fill, Accent }

/// <summary>
/// The per-step detail rows that open under a drum row, one for each parameter.
/// </summary>
internal enum DrumSubrowKind { Velocity, Chance, Nudge, Ratchet, Lock }

/// <summary>Two kinds of sound live in the sound column: a GM percussion sound (caught by a drum track's fold) and any other GM sound (played on an instrument track waiting to be marked for Drums). The picker opens in the mode matching the kind just hit.</summary>
internal enum SoundPickerMode { GmSounds, Note }
