/*
 * Record carrying one narrative artifact's kind and key, route and session identity, path,
 * canonical JSON and content hash.
 */
namespace TesArenaRemake.Foundation.GameStart;

public sealed record ArenaNarrativeArtifactProductV01(
    string NarrativeKind,
    string NarrativeKey,
    string RouteSha256,
    string SourceSessionIdentity,
    string ArtifactPath,
    string CanonicalJson,
    string ContentSha256);
