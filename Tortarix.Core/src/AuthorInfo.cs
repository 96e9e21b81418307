/*
 * Immutable author record with a required Id and optional display name and picture URL.
 */
namespace Tortarix;

public sealed record AuthorInfo
{
    public required string Id { get; init; }
    public string? Name { get; init; }
    public string? PictureUrl { get; init; }
}
