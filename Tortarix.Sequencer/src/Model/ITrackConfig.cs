namespace Tortarix.Sequencer.Model;

/// <summary>A track type's own settings (drum kit layout, guitar voicing …), held by <see cref="Track"/>.</summary>
public interface ITrackConfig;
