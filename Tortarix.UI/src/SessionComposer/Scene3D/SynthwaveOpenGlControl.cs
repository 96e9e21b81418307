using System.Diagnostics;
using System.Numerics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.OpenGL;
using Avalonia.OpenGL.Controls;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.UI.Core.Services;

namespace Tortarix.UI.SessionComposer.Scene3D;

/// <summary>
/// The Session Composer's 3D view: the loop as a floor scrolling toward the camera, with the
/// played, ghost and suggested notes standing on it. Owns the GL resources and fills one
/// <see cref="SynthwaveRenderer.Frame"/> a frame; rendering goes on for as long as the control is shown.
/// </summary>
internal sealed class SynthwaveOpenGlControl : OpenGlControlBase
{
    /// <summary>World units of one sixteenth along Z (one grid cell).</summary>
    private const float GridStep = 1f;
    /// <summary>World units of one semitone along X, as in <see cref="Shaders.NoteVertex"/>.</summary>
    private const float GridStepX = 0.6f;
    /// <summary>The play-now line, a little ahead of the camera so the keyboard strip below does not hide it.</summary>
    private const float PlayNowZ = -4f;
    private const float ZPerTick = GridStep / SequencerClock.SixteenthNote;

    private readonly float _cameraX;
    private readonly CompositionService _composition;
    private readonly long _loopTicks;
    private readonly Stopwatch _time = Stopwatch.StartNew();
    private readonly SessionComposerViewModel _vm;
    private BackgroundQuad? _background;
    private ShaderProgram? _backgroundProgram;
    private GridMesh? _grid;
    private ShaderProgram? _gridProgram;
    private NoteQuadBuffer? _notes;
    private ShaderProgram? _noteProgram;

    /// <param name="cameraX">World X the camera looks down, the ghost notes' centre.</param>
    public SynthwaveOpenGlControl(SessionComposerViewModel vm, CompositionService composition, long loopTicks, float cameraX)
    {
        _vm = vm;
        _composition = composition;
        _loopTicks = loopTicks;
        _cameraX = cameraX;
    }

    protected override void OnOpenGlInit(GlInterface gl)
    {
        _backgroundProgram = new ShaderProgram(gl, GlVersion, "background", Shaders.BackgroundVertex, Shaders.BackgroundFragment);
        _gridProgram = new ShaderProgram(gl, GlVersion, "grid", Shaders.GridVertex, Shaders.GridFragment);
        _noteProgram = new ShaderProgram(gl, GlVersion, "note", Shaders.NoteVertex, Shaders.NoteFragment);
        _background = new BackgroundQuad(gl);
        _grid = new GridMesh(gl);
        _notes = new NoteQuadBuffer(gl, ZPerTick, PlayNowZ);
    }

    protected override void OnOpenGlDeinit(GlInterface gl)
    {
        _backgroundProgram?.Dispose();
        _gridProgram?.Dispose();
        _noteProgram?.Dispose();
        _background?.Dispose();
        _grid?.Dispose();
        _notes?.Dispose();
        _backgroundProgram = _gridProgram = _noteProgram = null;
    }

    protected override void OnOpenGlRender(GlInterface gl, int fb)
    {
        if (_backgroundProgram is null) return;
        double scaling = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
        int width = Math.Max(1, (int)(Bounds.Width * scaling));
        int height = Math.Max(1, (int)(Bounds.Height * scaling));

        long tick = _composition.IsPlaying ? Math.Clamp(_composition.RelativePlayheadTick, 0, _loopTicks) : 0;
        float playheadZ = tick * ZPerTick;
        var view = Matrix4x4.CreateLookAt(new Vector3(_cameraX, 6f, 8f), new Vector3(_cameraX, 0f, -24f), Vector3.UnitY);
        var projection = Matrix4x4.CreatePerspectiveFieldOfView(MathF.PI / 3, (float)width / height, 0.1f, 200f);
        var mvp = view * projection;

        var frame = new SynthwaveRenderer.Frame
        {
            Gl = gl,
            Framebuffer = fb,
            Width = width,
            Height = height,
            Time = (float)_time.Elapsed.TotalSeconds,
            // 1 on each beat, fading to 0 before the next.
            BeatPulse = _composition.IsPlaying ? 1f - (float)(tick % SequencerClock.TicksPerBeat) / SequencerClock.TicksPerBeat : 0f,
            Mvp = mvp,
            Vm = _vm,
            PlayheadZ = playheadZ,
            // Lines lie where z + scroll is a whole number of cells: on the start of every note.
            GridScroll = -PlayNowZ - playheadZ,
            GridStep = GridStep,
            GridStepX = GridStepX,
            PlayNowZ = PlayNowZ,
            SectionStartZ = PlayNowZ + playheadZ,
            SectionEndZ = PlayNowZ + playheadZ - _loopTicks * ZPerTick,
            HorizonUv = HorizonUv(mvp),
            PlayedWithHeld = [.. _vm.PlayedNotes, .. _vm.InProgressNotes.Select(n =>
                new NoteEvent(Note.FromMidi(n.MidiNote), n.StartTick, Math.Max(1, tick - n.StartTick), n.Velocity))],
            Background = _background!,
            Grid = _grid!,
            Notes = _notes!,
            BackgroundProgram = _backgroundProgram,
            GridProgram = _gridProgram!,
            NoteProgram = _noteProgram!,
        };
        SynthwaveRenderer.Render(ref frame);
        RequestNextFrameRendering();
    }

    /// <summary>Where the floor's far edge lands on screen, 0 at the bottom; kept off both edges for the sky shader.</summary>
    private static float HorizonUv(Matrix4x4 mvp)
    {
        var clip = Vector4.Transform(new Vector4(0f, 0f, GridMesh.FarZ, 1f), mvp);
        return Math.Clamp(clip.Y / clip.W * 0.5f + 0.5f, 0.05f, 0.95f);
    }
}
