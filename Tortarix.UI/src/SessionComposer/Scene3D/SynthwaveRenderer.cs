using Avalonia.OpenGL;
using Tortarix.Sequencer.Model;
// Avalonia's GlConsts lacks the blend and strip constants; the scene's own table has them all.
using GlConsts = Tortarix.UI.SessionComposer.Scene3D.GlConstants;

namespace Tortarix.UI.SessionComposer.Scene3D;

/// <summary>
/// OpenGL rendering of the synthwave floor scene. Owns shader uniform binding and
/// ordered passes (clear → background → grid → notes) given a single
/// precomputed <see cref="Frame"/> snapshot. GL resources themselves are owned by the
/// caller (<see cref="SynthwaveOpenGlControl"/>) so this type is pure render-order logic.
/// </summary>
internal static class SynthwaveRenderer
{
    /// <summary>
    /// This is a per-frame snapshot passed by ref so the large struct is not copied on each helper
    /// call. Every GL object in it belongs to the caller and must already exist on the current
    /// context.
    /// </summary>
    internal struct Frame
    {
        public GlInterface Gl;
        public int Framebuffer;       // target framebuffer
        public int Width;
        public int Height;
        public float Time;
        public float BeatPulse;
        public System.Numerics.Matrix4x4 Mvp;
        public SessionComposerViewModel Vm;
        public float PlayheadZ;       // world-space offset — activity slides toward camera
        public float GridScroll;      // world units scrolled through the grid this frame (same sign as playhead)
        public float GridStep;
        public float GridStepX;       // keyboard grid X spacing per semitone (mirrors GridStep for Z)
        public float PlayNowZ;
        public float SectionStartZ;
        public float SectionEndZ;
        public float HorizonUv;       // UV Y where the grid's far edge projects — sky anchor
        public IReadOnlyList<NoteEvent> PlayedWithHeld;
        public BackgroundQuad Background;
        public GridMesh Grid;
        public NoteQuadBuffer Notes;
        public ShaderProgram BackgroundProgram;
        public ShaderProgram GridProgram;
        public ShaderProgram NoteProgram;
    }

    /// <summary>
    /// Issues the synthwave draw for a single frame. Caller is inside
    /// <see cref="Avalonia.OpenGL.Controls.OpenGlControlBase.OnOpenGlRender"/> with a current context.
    /// </summary>
    public static void Render(ref Frame f)
    {
        var gl = f.Gl;
        // Rebinding the target framebuffer matters because the host control may render into its
        // own framebuffer rather than framebuffer 0.
        gl.BindFramebuffer(GlConsts.GL_FRAMEBUFFER, f.Framebuffer);
        gl.Viewport(0, 0, f.Width, f.Height);
        gl.ClearColor(0f, 0f, 0f, 1f);
        gl.Clear(GlConsts.GL_COLOR_BUFFER_BIT | GlConsts.GL_DEPTH_BUFFER_BIT);

        // Both tests are turned off before the background so the full-screen quad overwrites every
        // pixel opaquely; the depth buffer is cleared but never read by any pass.
        gl.Disable(GlConsts.GL_DEPTH_TEST);
        gl.Disable(GlConsts.GL_BLEND);

        // Any pass whose program failed to build is skipped and the rest still draw. With no
        // background, the grid blends over the black clear color.
        if (f.BackgroundProgram.IsValid) DrawBackground(ref f);

        // Grid + notes use standard alpha blending (SRC_ALPHA, ONE_MINUS_SRC_ALPHA) since
        // the background already overwrote the framebuffer opaquely; alpha handles
        // the grid-line AA.
        gl.Enable(GlConsts.GL_BLEND);
        // Blending must be on before the grid, because its line anti-aliasing and fade exist only
        // in alpha.
        GlInterfaceExtensions.BlendFunc(gl, GlConsts.GL_SRC_ALPHA, GlConsts.GL_ONE_MINUS_SRC_ALPHA);

        if (f.GridProgram.IsValid) DrawGrid(ref f);

        // Notes are drawn last and without depth testing — painter's algorithm draws
        // notes ON TOP of the grid lines crossing their cuboid, so they never flicker
        // when the camera is still during a held playback. No depth fight = no waviness.
        GlInterfaceExtensions.BlendFunc(gl, GlConsts.GL_SRC_ALPHA, GlConsts.GL_ONE_MINUS_SRC_ALPHA);

        // Drawn last so notes overwrite the grid; with depth testing off, their order among
        // themselves is the upload order.
        if (f.NoteProgram.IsValid) DrawNotes(ref f);

        // Unbinding the program leaves the context without this program for whatever renders next
        // on it.
        gl.UseProgram(0);
    }

    private static void DrawBackground(ref Frame f)
    {
        var gl = f.Gl;
        var ps = f.BackgroundProgram;
        ps.Use();

        SetVec3(gl, ps.Uniform("uSkyTop"), SynthwavePalette.SkyTop);
        SetVec3(gl, ps.Uniform("uSkyMid"), SynthwavePalette.SkyMid);
        SetVec3(gl, ps.Uniform("uSkyBottom"), SynthwavePalette.SkyBottom);
        SetVec3(gl, ps.Uniform("uSunCore"), SynthwavePalette.SunCore);
        SetVec3(gl, ps.Uniform("uSunHalo"), SynthwavePalette.SunHalo);
        gl.Uniform1f(ps.Uniform("uTime"), f.Time);
        gl.Uniform1f(ps.Uniform("uBeatPulse"), f.BeatPulse);
        gl.Uniform1f(ps.Uniform("uHorizon"), f.HorizonUv);

        f.Background.Bind();
        // Four vertices as a strip give two triangles, which cover clip space as the background
        // vertex shader expects.
        gl.DrawArrays(GlConsts.GL_TRIANGLE_STRIP, 0, new IntPtr(4));
    }

    private static void DrawGrid(ref Frame f)
    {
        var gl = f.Gl;
        var ps = f.GridProgram;
        ps.Use();

        SetMatrix(gl, ps.Uniform("uMvp"), f.Mvp);
        gl.Uniform1f(ps.Uniform("uGridScroll"), f.GridScroll);
        gl.Uniform1f(ps.Uniform("uGridStep"), f.GridStep);
        gl.Uniform1f(ps.Uniform("uGridStepX"), f.GridStepX);
        gl.Uniform1f(ps.Uniform("uSectionStartZ"), f.SectionStartZ);
        gl.Uniform1f(ps.Uniform("uSectionEndZ"), f.SectionEndZ);
        gl.Uniform1f(ps.Uniform("uPlayNowZ"), f.PlayNowZ);
        // Each cell on the scrolling grid is one sixteenth — 4 cells per beat, 16 per bar.
        gl.Uniform1f(ps.Uniform("uStepsPerBeat"), 4f);
        // These values must match the sixteenth-per-cell meaning of GridStep; changing only one of
        // them would misplace beat and bar lines against the notes.
        gl.Uniform1f(ps.Uniform("uStepsPerBar"), 16f);
        SetVec3(gl, ps.Uniform("uGridNear"), SynthwavePalette.GridNear);
        SetVec3(gl, ps.Uniform("uGridFar"), SynthwavePalette.GridFar);
        SetVec3(gl, ps.Uniform("uSectionStartColor"), SynthwavePalette.SectionStart);
        SetVec3(gl, ps.Uniform("uSectionEndColor"), SynthwavePalette.SectionEnd);
        SetVec3(gl, ps.Uniform("uPlayNowColor"), SynthwavePalette.PlayNow);
        gl.Uniform1f(ps.Uniform("uBeatPulse"), f.BeatPulse);

        f.Grid.Bind();
        gl.DrawArrays(GlConsts.GL_TRIANGLE_STRIP, 0, new IntPtr(f.Grid.VertexCount));
    }

    private static void DrawNotes(ref Frame f)
    {
        // Note data is uploaded again every frame, before the empty check, so a frame with no
        // notes still replaces last frame's buffer and leaves nothing stale to draw.
        f.Notes.Upload(f.PlayedWithHeld, f.Vm.GhostNotes, f.Vm.SuggestionNotes);
        if (f.Notes.VertexCount == 0) return;

        var gl = f.Gl;
        var ps = f.NoteProgram;
        ps.Use();

        SetMatrix(gl, ps.Uniform("uMvp"), f.Mvp);
        // Notes share the grid's scroll so they slide toward the camera at the
        // same rate the grid lines move under them.
        gl.Uniform1f(ps.Uniform("uPlayheadZ"), f.PlayheadZ);

        SetVec4(gl, ps.Uniform("uNotePlayed"), SynthwavePalette.NotePlayed);
        SetVec4(gl, ps.Uniform("uNoteGhost"), SynthwavePalette.NoteGhost);
        SetVec4(gl, ps.Uniform("uNoteSuggestion"), SynthwavePalette.NoteSuggestion);

        f.Notes.Bind();
        gl.DrawArrays(GlConsts.GL_TRIANGLES, 0, new IntPtr(f.Notes.VertexCount));
    }

    private static void SetMatrix(GlInterface gl, int location, System.Numerics.Matrix4x4 m)
    {
        // A location of -1 means the uniform was not found or was optimized out; this exits early
        // here, while SetVec3 and SetVec4 pass the location on unchecked.
        if (location < 0) return;
        // System.Numerics.Matrix4x4 is row-major for row vectors; uploading M11..M44 in order
        // without transpose gives GLSL the equivalent column-major matrix for column vectors.
        Span<float> data = stackalloc float[16];
        data[0] = m.M11; data[1] = m.M12; data[2] = m.M13; data[3] = m.M14;
        data[4] = m.M21; data[5] = m.M22; data[6] = m.M23; data[7] = m.M24;
        data[8] = m.M31; data[9] = m.M32; data[10] = m.M33; data[11] = m.M34;
        data[12] = m.M41; data[13] = m.M42; data[14] = m.M43; data[15] = m.M44;
        unsafe
        {
            // Transpose is false because the row-by-row copy already gives the column-major layout
            // GLSL expects.
            fixed (float* p = data) gl.UniformMatrix4fv(location, 1, false, p);
        }
    }

    private static void SetVec3(GlInterface gl, int location, System.Numerics.Vector4 color)
    {
        // The alpha channel is dropped because the sky and grid uniforms are vec3, so palette
        // alpha has no effect there.
        Span<float> data = stackalloc float[3] { color.X, color.Y, color.Z };
        unsafe
        {
            fixed (float* p = data)
                Uniform3fvCache.Call(gl, location, 1, p);
        }
    }

    private static void SetVec4(GlInterface gl, int location, System.Numerics.Vector4 color)
    {
        // Note colors keep alpha, because the note fragment shader writes it straight into the
        // blended output.
        Span<float> data = stackalloc float[4] { color.X, color.Y, color.Z, color.W };
        unsafe
        {
            fixed (float* p = data)
                Uniform4fvCache.Call(gl, location, 1, p);
        }
    }
}
