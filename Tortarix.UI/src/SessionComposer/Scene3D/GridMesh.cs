using Avalonia.OpenGL;

namespace Tortarix.UI.SessionComposer.Scene3D;

/// <summary>
/// The floor: one plane at y = 0 (vec3 at location 0) from just behind the camera to the far
/// edge, drawn as a strip; the grid lines themselves are drawn per pixel by the grid shader.
/// </summary>
internal sealed class GridMesh : IDisposable
{
    /// <summary>World Z of the floor's far edge; the grid shader fades its lines out toward it.</summary>
    public const float FarZ = -80f;

    private const float HalfWidth = 40f;
    private const float NearZ = 12f;

    private readonly VertexBuffer _buffer;

    public GridMesh(GlInterface gl)
    {
        _buffer = new VertexBuffer(gl, GlConstants.GL_STATIC_DRAW, 3);
        _buffer.Upload([
            -HalfWidth, 0f, NearZ, HalfWidth, 0f, NearZ,
            -HalfWidth, 0f, FarZ, HalfWidth, 0f, FarZ,
        ]);
    }

    public int VertexCount => 4;

    public void Bind() => _buffer.Bind();

    public void Dispose() => _buffer.Dispose();
}
