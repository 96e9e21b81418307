namespace Tortarix.Audio;

/// <summary>The size an instrument editor asks for, in pixels.</summary>
public readonly record struct EditorSize(int Width, int Height);
