using Tortarix.Sequencer.Midi;

namespace Tortarix.Sequencer.Effects;

/// <summary>
/// Applies plugins to a clean event stream. Order is auto-sorted by plugin stage + order.
/// Built-in plugins (Humanize, Swing, Ornament, Stutter) are self-contained and registered.
/// </summary>
public sealed class EffectPipeline
{
    private readonly List<IEffectPlugin> _plugins;

    public EffectPipeline()
    {
        // Every pipeline gets the same fixed plugins; the sort below sets the run order, not this
        // list order.
        _plugins = new List<IEffectPlugin>
        {
            new SwingPlugin(),
            new HumanizationPlugin(),
            new OrnamentPlugin(),
            new StutterPlugin()
        };
        // Plugins run by stage first, then by Order within a stage.
        _plugins.Sort((a, b) =>
        {
            var cmp = a.Stage.CompareTo(b.Stage);
            return cmp != 0 ? cmp : a.Order.CompareTo(b.Order);
        });
    }

    public IReadOnlyList<MidiEvent> Apply(IReadOnlyList<MidiEvent> events, EffectLayer layer)
    {
        // A layer with no effects or overrides returns the input list itself, not a copy.
        if (!layer.HasEffects)
        {
            return events;
        }

        foreach (var plugin in _plugins)
        {
            // Each plugin receives the previous plugin's output, so later plugins see shifted
            // ticks and velocities.
            events = plugin.Apply(events, layer);
        }

        return events;
    }
}
