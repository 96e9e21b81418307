using Avalonia.OpenGL;
using Tortarix.Core;

namespace Tortarix.UI.SessionComposer.Scene3D;

/// <summary>
/// One linked GL program built from a vertex and a fragment source of <see cref="Shaders"/>, with
/// the version header of the context. A program that fails to compile or link is logged and stays
/// invalid, and the renderer skips its pass.
/// </summary>
internal sealed class ShaderProgram : IDisposable
{
    private readonly GlInterface _gl;
    private readonly int _program;
    private readonly Dictionary<string, int> _uniforms = [];

    public ShaderProgram(GlInterface gl, GlVersion version, string name, string vertexSource, string fragmentSource)
    {
        _gl = gl;
        var prefix = Shaders.VersionPrefix(version);
        int vertex = gl.CreateShader(GlConstants.GL_VERTEX_SHADER);
        int fragment = gl.CreateShader(GlConstants.GL_FRAGMENT_SHADER);
        var error = gl.CompileShaderAndGetError(vertex, prefix + vertexSource)
            ?? gl.CompileShaderAndGetError(fragment, prefix + fragmentSource);
        if (error is null)
        {
            _program = gl.CreateProgram();
            gl.AttachShader(_program, vertex);
            gl.AttachShader(_program, fragment);
            error = gl.LinkProgramAndGetError(_program);
        }
        gl.DeleteShader(vertex);
        gl.DeleteShader(fragment);
        IsValid = error is null;
        if (!IsValid) Logger.Warn($"[Scene3D] The {name} shader did not build: {error}");
    }

    public bool IsValid { get; }

    public void Use() => _gl.UseProgram(_program);

    /// <summary>The uniform's location (-1 when the program has none of that name).</summary>
    public int Uniform(string name)
    {
        if (!_uniforms.TryGetValue(name, out int location))
            _uniforms[name] = location = _gl.GetUniformLocationString(_program, name);
        return location;
    }

    public void Dispose()
    {
        if (_program != 0) _gl.DeleteProgram(_program);
    }
}
