/*
 * Supplies the fields every preset shares (creator, description, genres, id, name, tags, version)
 * through an abstract base class, and defines the Creator shape it nests. Each derived preset
 * inherits these members, so its JSON carries these keys alongside its own.
 */
using System.Text.Json.Serialization;

namespace Catalog.Sync;

internal abstract class PresetBase
{
    private Creator _createdBy;

    /// <summary>
    /// Description, Id and Name start from la.Defaults.E() rather than null, so they keep that
    /// value when their keys are absent; CreatedBy, Genres and Tags start null instead.
    /// </summary>
    private string _description = la.Defaults.E();

    private App.ArticulationMapping.Genre[] _genres;

    private string _id = la.Defaults.E();

    private string _name = la.Defaults.E();

    private string[] _tags;

    /// <summary>
    /// Non-nullable, so a preset without a "version" key reads as version 0.
    /// </summary>
    private int _version;

    [JsonPropertyName("createdBy")]
    public Creator CreatedBy
    {
        get { return _createdBy; }
        set { _createdBy = value; }
    }

    [JsonPropertyName("description")]
    public string Description
    {
        get { return _description; }
        set { _description = value; }
    }

    [JsonPropertyName("genres")]
    public App.ArticulationMapping.Genre[] Genres
    {
        get { return _genres; }
        set { _genres = value; }
    }

    [JsonPropertyName("id")]
    public string Id
    {
        get { return _id; }
        set { _id = value; }
    }

    [JsonPropertyName("name")]
    public string Name
    {
        get { return _name; }
        set { _name = value; }
    }

    [JsonPropertyName("tags")]
    public string[] Tags
    {
        get { return _tags; }
        set { _tags = value; }
    }

    [JsonPropertyName("version")]
    public int Version
    {
        get { return _version; }
        set { _version = value; }
    }
}

internal sealed class Creator
{
    private string _name;

    /// <summary>
    /// Like the preset's own Id, this starts from la.Defaults.E(), while Name and PictureUrl start
    /// null.
    /// </summary>
    private string _id = la.Defaults.E();

    private string _pictureUrl;

    [JsonPropertyName("id")]
    public string Id
    {
        get { return _id; }
        set { _id = value; }
    }

    [JsonPropertyName("name")]
    public string Name
    {
        get { return _name; }
        set { _name = value; }
    }

    [JsonPropertyName("pictureUrl")]
    public string PictureUrl
    {
        get { return _pictureUrl; }
        set { _pictureUrl = value; }
    }
}
