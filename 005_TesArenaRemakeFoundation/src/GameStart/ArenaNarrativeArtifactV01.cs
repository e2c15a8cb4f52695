namespace TesArenaRemake.Foundation.GameStart
{
    /// <summary>One narrative artifact in the on-demand cache: its key and the file that holds it.</summary>
    public sealed record ArenaNarrativeArtifactV01(string Key, string ArtifactPath);
}
