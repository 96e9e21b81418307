namespace App.Json;

/// <summary>A single note event on a channel.</summary>
internal record NoteEvent3(
    int Channel,
    long StartTick,
    long LengthTicks,
    float Velocity,
    string? Label = null,
    bool Locked = false
);
