using System.Text.Json;
using System.Text.Json.Serialization;
using Model;

namespace App.Json;

/// <summary>
/// Shared JSON options for project-file serialization, with the polymorphic converters
/// for the track pattern and model abstractions.
/// </summary>
internal static class JsonOptionsProvider
{
    /// <summary>
    /// One shared instance is used for every project file, so the converter set and indentation are
    /// the same for all reads and writes.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters =
        {
            new PolymorphicConverter<Node>(
                PatternAdapterRegistry.ResolveTypeName,
                PatternAdapterRegistry.ResolveAdapter),
            new PolymorphicConverter<ModelBase>(
                ConfigMapper.KindOf,
                ConfigMapper.DtoTypeFor),
        },
    };
}
