using Avalonia.OpenGL;

namespace Tortarix.UI.SessionComposer.Scene3D;

/// <summary>
/// A vertex array with one interleaved float buffer: attribute i (location i) has the i-th
/// component count given.
/// </summary>
internal sealed unsafe class VertexBuffer : IDisposable
{
    private readonly int _buffer;
    private readonly GlInterface _gl;
    private readonly int _usage;
    private readonly int _vertexArray;

    public VertexBuffer(GlInterface gl, int usage, params int[] components)
    {
        _gl = gl;
        _usage = usage;
        _vertexArray = gl.GenVertexArray();
        _buffer = gl.GenBuffer();
        gl.BindVertexArray(_vertexArray);
        gl.BindBuffer(GlConstants.GL_ARRAY_BUFFER, _buffer);
        // The stride is the summed component count in bytes; for components (3, 2) it is 5 floats,
        // or 20 bytes, and attribute 1 starts at byte offset 12.
        int stride = components.Sum() * sizeof(float);
        int offset = 0;
        for (int i = 0; i < components.Length; i++)
        {
            // Attribute i is bound to location i, in the order the component counts are given.
            gl.VertexAttribPointer(i, components[i], GlConstants.GL_FLOAT, 0, stride, offset);
            gl.EnableVertexAttribArray(i);
            offset += components[i] * sizeof(float);
        }
        // Unbinding the vertex array means later attribute calls made elsewhere cannot alter the
        // layout recorded here.
        gl.BindVertexArray(0);
    }

    public void Upload(ReadOnlySpan<float> data)
    {
        // BufferData writes to whatever buffer is bound to GL_ARRAY_BUFFER, so this buffer must be
        // bound first. Every upload replaces the buffer's whole storage with data of the new
        // length.
        _gl.BindBuffer(GlConstants.GL_ARRAY_BUFFER, _buffer);
        fixed (float* p = data)
            _gl.BufferData(GlConstants.GL_ARRAY_BUFFER, data.Length * sizeof(float), (nint)p, _usage);
    }

    public void Bind() => _gl.BindVertexArray(_vertexArray);

    public void Dispose()
    {
        _gl.DeleteVertexArray(_vertexArray);
        _gl.DeleteBuffer(_buffer);
    }
}
