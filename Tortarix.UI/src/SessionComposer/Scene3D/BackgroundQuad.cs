using Avalonia.OpenGL;

namespace Tortarix.UI.SessionComposer.Scene3D;

/// <summary>The full-screen quad of the sky pass: four clip-space corners (vec2 at location 0), drawn as a strip.</summary>
internal sealed class BackgroundQuad : IDisposable
{
    private readonly VertexBuffer _buffer;

    public BackgroundQuad(GlInterface gl)
    {
        _buffer = new VertexBuffer(gl, GlConstants.GL_STATIC_DRAW, 2);
        _buffer.Upload([-1f, -1f, 1f, -1f, -1f, 1f, 1f, 1f]);
    }

    public void Bind() => _buffer.Bind();

    public void Dispose() => _buffer.Dispose();
}
