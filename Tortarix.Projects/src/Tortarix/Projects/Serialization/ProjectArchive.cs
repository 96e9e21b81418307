using System.Text.Json;
using System.Text.Json.Nodes;

namespace Tortarix.Projects.Serialization;

/// <summary>
/// A set of named text files making up a saved project.
/// Each file is kept as raw text so unknown sections round-trip unchanged.
/// </summary>
public sealed class ProjectArchive
{
    /// <summary>
    /// File names match without regard to case, so "Song.json" and "song.json" are one entry.
    /// </summary>
    private readonly Dictionary<string, string> _files = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Every file name stored in this archive.</summary>
    public IReadOnlyCollection<string> FileNames => _files.Keys;

    /// <summary>Archive format version.</summary>
    public int Version { get; set; }

    /// <summary>Returns the raw text content of a file, or <see langword="null"/> if absent.</summary>
    public string? GetFile(string name) => _files.GetValueOrDefault(name);

    /// <summary>
    /// Parses a JSON file into a <see cref="JsonObject"/>.
    /// Returns <see langword="null"/> when the file does not exist.
    /// </summary>
    public JsonObject? GetFileAsJson(string name)
    {
        string? text = GetFile(name);
        // Throws if the text is not valid JSON or its root is not an object; a literal null root
        // gives null.
        return text is null ? null : JsonNode.Parse(text)?.AsObject();
    }

    /// <summary>
    /// Returns all file names starting with the given prefix, ignoring case.
    /// </summary>
    public IEnumerable<string> GetFilesByPrefix(string prefix) =>
        _files.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

    /// <summary>Removes a file from the archive, if present.</summary>
    public void RemoveFile(string name) => _files.Remove(name);

    /// <summary>Sets the raw text content of a file, replacing any prior value.</summary>
    public void SetFile(string name, string content) => _files[name] = content;

    /// <summary>Serializes a <see cref="JsonObject"/> and stores it as the file content.</summary>
    public void SetFileFromJson(string name, JsonObject json) =>
        _files[name] = json.ToJsonString(new JsonSerializerOptions { WriteIndented = true });

    /// <summary>
    /// Strings are immutable, so copying the entries gives a fully independent archive.
    /// </summary>
    internal ProjectArchive Clone()
    {
        var clone = new ProjectArchive { Version = Version };
        foreach (var (name, content) in _files)
            clone._files[name] = content;
        return clone;
    }

    /// <summary>
    /// Overwrites this instance's contents with those of another archive.
    /// </summary>
    internal void CopyFrom(ProjectArchive snapshot)
    {
        // Cleared first so files missing from the snapshot do not linger; the version is copied
        // along with the files.
        _files.Clear();
        foreach (var (name, content) in snapshot._files)
            _files[name] = content;
        Version = snapshot.Version;
    }
}
