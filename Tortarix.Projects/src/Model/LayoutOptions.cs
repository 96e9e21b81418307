/*
 * Immutable layout settings record; every positional parameter has a default, so it can be built
 * with no arguments.
 */
namespace Model;

internal record LayoutOptions(
    string Mode = "Auto",
    string Axis = "Major",
    int? Limit = null,
    int Count = 0,
    bool Enabled = true,
    float Scale = 1.0f,
    float Spacing = 2.0f,
    float Weight = 1.0f,
    float Threshold = 40.0f,
    string Density = "Tight");
