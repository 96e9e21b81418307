/*
 * Holds the state a DynamicStrip renders: the pattern length in ticks and the segment list, each
 * set through ViewModelBase.Set.
 */
using System.Collections.Generic;
using Tortarix.Sequencer;
using Tortarix.UI.Core.Controls;

namespace Tortarix.UI.Instruments.Shared.DynamicStrip;

/// <summary>
/// Observable state for a <see cref="DynamicStrip"/>.
/// </summary>
internal sealed class DynamicStripViewModel : ViewModelBase
{
    /// <summary>
    /// Defaults to one bar, so the strip has a positive tick scale before a pattern is assigned.
    /// </summary>
    private long _patternLengthTicks = SequencerClock.TicksPerBar;
    private IReadOnlyList<DynamicSegment> _segments = [];
    /// <summary>
    /// -1 means no segment is selected.
    /// </summary>
    private int _selectedSegmentIndex = -1;

    public long PatternLengthTicks { get => _patternLengthTicks; set => Set(ref _patternLengthTicks, value); }
    public IReadOnlyList<DynamicSegment> Segments { get => _segments; set => Set(ref _segments, value); }
    public int SelectedSegmentIndex { get => _selectedSegmentIndex; set => Set(ref _selectedSegmentIndex, value); }
}
