/*
 * Holds OpenGL enum values as named integer constants, matching the numbers the OpenGL
 * specification assigns, so raw GL calls can take them directly.
 */
namespace Tortarix.UI.SessionComposer.Scene3D;

/// <summary>GL enum values used by the 3D playing scene, named so the call sites read clearly.</summary>
static class GlConstants
{
    /// <summary>
    /// Clear-mask bits; OR them together to clear colour and depth in one call.
    /// </summary>
    public const int GL_DEPTH_BUFFER_BIT = 0x100;
    public const int GL_COLOR_BUFFER_BIT = 0x4000;

    /// <summary>
    /// Primitive modes passed to draw calls.
    /// </summary>
    public const int GL_POINTS = 0x0000;
    public const int GL_LINES = 0x0001;
    public const int GL_TRIANGLES = 0x0004;
    public const int GL_TRIANGLE_STRIP = 0x0005;

    /// <summary>
    /// Capabilities to enable or disable, then blend factors, depth comparison functions and the
    /// float attribute type.
    /// </summary>
    public const int GL_DEPTH_TEST = 0x0B71;
    public const int GL_BLEND = 0x0BE2;
    public const int GL_SRC_ALPHA = 0x0302;
    public const int GL_ONE_MINUS_SRC_ALPHA = 0x0303;
    public const int GL_ONE = 1;
    public const int GL_LESS = 0x0201;
    public const int GL_LEQUAL = 0x0203;
    public const int GL_FLOAT = 0x1406;

    /// <summary>
    /// Buffer binding targets, then usage hints given when buffer data is uploaded.
    /// </summary>
    public const int GL_ARRAY_BUFFER = 0x8892;
    public const int GL_ELEMENT_ARRAY_BUFFER = 0x8893;
    public const int GL_STATIC_DRAW = 0x88E4;
    public const int GL_DYNAMIC_DRAW = 0x88E8;
    public const int GL_STREAM_DRAW = 0x88E0;

    /// <summary>
    /// Shader stage types, the framebuffer target, and status and info-log query names for shaders
    /// and programs.
    /// </summary>
    public const int GL_FRAGMENT_SHADER = 0x8B30;
    public const int GL_VERTEX_SHADER = 0x8B31;
    public const int GL_FRAMEBUFFER = 0x8D40;
    public const int GL_COMPILE_STATUS = 0x8B81;
    public const int GL_LINK_STATUS = 0x8B82;
    public const int GL_INFO_LOG_LENGTH = 0x8B84;
}
