using Avalonia.OpenGL;

namespace Tortarix.UI.SessionComposer.Scene3D;

/// <summary>
/// GL entry points the scene needs that Avalonia's <see cref="GlInterface"/> does not wrap. Each is
/// looked up once per context through <see cref="GlInterface.GetProcAddress"/> and called through
/// an unmanaged function pointer.
/// </summary>
internal static unsafe class GlInterfaceExtensions
{
    private static readonly GlEntryPoint BlendFuncProc = new("glBlendFunc");

    public static void BlendFunc(GlInterface gl, int sourceFactor, int destinationFactor) =>
        ((delegate* unmanaged<int, int, void>)BlendFuncProc.Get(gl))(sourceFactor, destinationFactor);
}

/// <summary>glUniform3fv.</summary>
internal static unsafe class Uniform3fvCache
{
    private static readonly GlEntryPoint Proc = new("glUniform3fv");

    public static void Call(GlInterface gl, int location, int count, float* value) =>
        ((delegate* unmanaged<int, int, float*, void>)Proc.Get(gl))(location, count, value);
}

/// <summary>glUniform4fv.</summary>
internal static unsafe class Uniform4fvCache
{
    private static readonly GlEntryPoint Proc = new("glUniform4fv");

    public static void Call(GlInterface gl, int location, int count, float* value) =>
        ((delegate* unmanaged<int, int, float*, void>)Proc.Get(gl))(location, count, value);
}

/// <summary>The address of one GL function, looked up again when another context's interface asks.</summary>
internal sealed class GlEntryPoint(string name)
{
    private GlInterface? _owner;
    private nint _address;

    public nint Get(GlInterface gl)
    {
        if (!ReferenceEquals(_owner, gl))
        {
            _address = gl.GetProcAddress(name);
            if (_address == 0) throw new EntryPointNotFoundException(name);
            _owner = gl;
        }
        return _address;
    }
}
