using Avalonia.OpenGL;
using Tortarix.Sequencer.Model;

namespace Tortarix.UI.SessionComposer.Scene3D;

/// <summary>
/// The notes as cuboids, rebuilt every frame: 36 vertices (12 triangles) a note, each carrying
/// the unit-cube corner, the note (midi, zStart, zLength, kind 0 played / 1 ghost / 2 suggestion),
/// its velocity and the face normal, in the layout of <see cref="Shaders.NoteVertex"/>.
/// </summary>
/// <remarks>
/// A note at tick t lasting d lies from <c>originZ - (t + d) * zPerTick</c> to <c>originZ - t * zPerTick</c>:
/// its start is the end nearest the camera, and reaches <c>originZ</c> when the playhead does.
/// </remarks>
internal sealed class NoteQuadBuffer : IDisposable
{
    private const int FloatsPerVertex = 11;

    /// <summary>Per face: the outward normal and the cube corners of its two triangles.</summary>
    private static readonly float[] Cube = BuildCube();

    private readonly VertexBuffer _buffer;
    private readonly float _originZ;
    private readonly float _zPerTick;
    private float[] _data = [];

    public NoteQuadBuffer(GlInterface gl, float zPerTick, float originZ)
    {
        _zPerTick = zPerTick;
        _originZ = originZ;
        _buffer = new VertexBuffer(gl, GlConstants.GL_DYNAMIC_DRAW, 3, 4, 1, 3);
    }

    public int VertexCount { get; private set; }

    public void Upload(IReadOnlyList<NoteEvent> played, IReadOnlyList<NoteEvent> ghost, IReadOnlyList<NoteEvent> suggestion)
    {
        int notes = played.Count + ghost.Count + suggestion.Count;
        int floats = notes * 36 * FloatsPerVertex;
        if (_data.Length < floats) _data = new float[floats];
        int at = 0;
        // Drawn in this order without depth testing: played notes end up on top.
        foreach (var (list, kind) in new[] { (ghost, 1f), (suggestion, 2f), (played, 0f) })
            foreach (var note in list)
            {
                float zStart = _originZ - (note.StartTick + note.DurationTicks) * _zPerTick;
                float zLength = note.DurationTicks * _zPerTick;
                for (int v = 0; v < 36; v++)
                {
                    int c = v * 6;
                    _data[at++] = Cube[c]; _data[at++] = Cube[c + 1]; _data[at++] = Cube[c + 2];
                    _data[at++] = note.MidiNote; _data[at++] = zStart; _data[at++] = zLength; _data[at++] = kind;
                    _data[at++] = note.Velocity;
                    _data[at++] = Cube[c + 3]; _data[at++] = Cube[c + 4]; _data[at++] = Cube[c + 5];
                }
            }
        VertexCount = notes * 36;
        _buffer.Upload(_data.AsSpan(0, floats));
    }

    public void Bind() => _buffer.Bind();

    public void Dispose() => _buffer.Dispose();

    /// <summary>36 vertices of (corner x, y, z, normal x, y, z).</summary>
    private static float[] BuildCube()
    {
        var data = new List<float>();
        for (int axis = 0; axis < 3; axis++)
            foreach (float side in new[] { -1f, 1f })
            {
                // The two other axes span the face.
                int u = (axis + 1) % 3, w = (axis + 2) % 3;
                foreach (var (a, b) in new[] { (-1f, -1f), (1f, -1f), (1f, 1f), (-1f, -1f), (1f, 1f), (-1f, 1f) })
                {
                    var corner = new float[3];
                    corner[axis] = side; corner[u] = a; corner[w] = b;
                    var normal = new float[3];
                    normal[axis] = side;
                    data.AddRange(corner);
                    data.AddRange(normal);
                }
            }
        return [.. data];
    }
}
