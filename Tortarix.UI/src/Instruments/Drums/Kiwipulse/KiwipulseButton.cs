using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Tortarix.Audio;
using Tortarix.Audio.Kiwipulse;
using Tortarix.Core;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Studio.Projects;

namespace Tortarix.UI.Instruments.Drums.Kiwipulse;

/// <summary>
/// Puts the current drum track on the Kiwipulse engine, with its lanes following the kit; on a
/// track already there, it opens (or closes) the engine's own editor when the engine has one.
/// </summary>
internal sealed class KiwipulseButton : Button
{
    private readonly IKiwipulseHost _host;
    private readonly CompositionService _composition;
    private readonly IInstrumentLoader _loader;
    private readonly ProjectService _projects;
    private readonly KiwipulseKitSync _kitSync;
    private DispatcherTimer? _editorPump;
    private IKiwipulseSession? _editorSession;

    public KiwipulseButton(IKiwipulseHost host, CompositionService composition, IInstrumentLoader loader,
        ProjectService projects, KiwipulseKitSync kitSync)
    {
        _host = host;
        _composition = composition;
        _loader = loader;
        _projects = projects;
        _kitSync = kitSync;
        Content = "Kiwipulse";
        Focusable = false;
        IsEnabled = host.IsAvailable;
        ToolTip.SetTip(this, host.IsAvailable
            ? "Play this drum track on the Kiwipulse kit"
            : "The Kiwipulse engine is not installed");
    }

    /// <summary>
    /// Makes this subclass use the Button theme. Without it, styles would be looked up for
    /// KiwipulseButton and none would apply.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Button);

    protected override void OnClick()
    {
        base.OnClick();
        var track = _composition.CurrentTrack;
        // Availability is checked again on every click, not only when the button is built.
        if (track is null || track.Type != TrackType.Drums || !_host.IsAvailable) return;

        // The first click moves the track onto the engine. Later clicks open or close the editor,
        // and only when the engine reports one.
        if (!IsKiwipulse(track))
        {
            _loader.Load(track, KiwipulseInstrument.Info);
            _projects.NotifyInstrumentAssigned(track);
        }
        else if (_host.Capabilities.HasFlag(KiwipulseCapabilities.Editor))
        {
            ToggleEditor(track);
        }
        // Runs after every branch, so each click also brings the lanes in line with the kit.
        FollowKit(track);
    }

    private static bool IsKiwipulse(Track track) =>
        track.InstrumentId?.StartsWith("kiwipulse:", StringComparison.Ordinal) == true;

    /// <summary>Takes the kit into the track's lanes and reloads the editor when they changed.</summary>
    private void FollowKit(Track track)
    {
        // Sync reports whether the lanes changed. When nothing changed, no change notifications
        // are sent.
        if (!_kitSync.Sync(track, _host.SessionFor(track))) return;
        _composition.NotifyTrackContentChanged(track);
        _composition.NotifyPatternContentReplaced();
    }

    private void ToggleEditor(Track track)
    {
        if (_editorSession is not null)
        {
            CloseEditor();
            return;
        }

        var session = _host.SessionFor(track);
        try
        {
            // Passes 0 when there is no top level or no platform handle.
            session.ShowEditor(TopLevel.GetTopLevel(this)?.TryGetPlatformHandle()?.Handle ?? 0);
        }
        catch (KiwipulseException ex)
        {
            Logger.Warn($"[Kiwipulse] {ex.Message}");
            // A failed open is logged and not recorded, so the next click tries again.
            return;
        }

        // Recording the session is what makes the next click close the editor.
        _editorSession = session;
        // The open editor is pumped, and a kit changed in it is followed by the lanes.
        _editorPump = new DispatcherTimer(TimeSpan.FromMilliseconds(30), DispatcherPriority.Background, (_, _) =>
        {
            session.PumpEditor();
            FollowKit(track);
        });
        _editorPump.Start();
    }

    private void CloseEditor()
    {
        // The timer stops before the session closes, so no pump runs against a closed editor.
        _editorPump?.Stop();
        _editorPump = null;
        _editorSession?.CloseEditor();
        _editorSession = null;
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        // Leaving the visual tree stops the timer and closes any open editor.
        CloseEditor();
    }
}
