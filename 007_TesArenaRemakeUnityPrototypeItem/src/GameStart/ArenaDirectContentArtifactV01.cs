namespace TesArenaRemake.Foundation.GameStart;

/// <summary>One requested asset of the on-demand content cache: its key and the file that holds it.</summary>
public sealed record ArenaDirectContentArtifactV01(string Key, string ArtifactPath);
