namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// File names of the nine artifacts an import writes, in the order the importer writes them.
    /// </summary>
    public sealed record ArenaNormalizedMapArtifactNaming(
        string SourceDescriptorFileName,
        string NormalizedMapFileName,
        string CellRegistryFileName,
        string TopologyGraphFileName,
        string SurfaceBindingsFileName,
        string DoorRegistryFileName,
        string TransitionRegistryFileName,
        string RuntimeAnchorsFileName,
        string UnresolvedFieldsFileName);
}
