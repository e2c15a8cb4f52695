using System.Collections.Generic;
using System.Text.Json.Serialization;


namespace TesArenaRemake.Foundation
{

/// <summary>
/// Summarizes runtime results around scene plan metadata.
/// </summary>
public sealed record ArenaFoundationRuntimeResult(
    string ArenaDirectory,
    string MifName,
    string ExeName,
    [property: JsonIgnore] IReadOnlyList<ArenaUnitySceneAdapterPlanMetadata> UnityScenePlans,
    [property: JsonIgnore] IReadOnlyList<ArenaMeshChunkPlanMetadata> MeshChunkPlans,
    [property: JsonIgnore] IReadOnlyList<ArenaGrayboxScenePlanMetadata> GrayboxScenePlans,
    [property: JsonIgnore] IReadOnlyList<ArenaGrayboxMeshBufferPlanMetadata> GrayboxMeshBufferPlans,
    [property: JsonIgnore] IReadOnlyList<ArenaTextureResolutionPlanMetadata> TextureResolutionPlans,
    [property: JsonIgnore] IReadOnlyList<ArenaMaterialBindingPlanMetadata> MaterialBindingPlans,
    [property: JsonIgnore] IReadOnlyList<ArenaAudioReplacementPlanMetadata> AudioReplacementPlans,
    ProbeReport Report)
{
}
}
