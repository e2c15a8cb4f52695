namespace FenviZa.ArenaRebuilt.Bootstrap;

/// <summary>
/// The pending launch receipt under GameFiles/Runtime/PrivateWork/launch-sessions/pending/, named
/// after the SHA-256 of the launch nonce. The nonce itself only goes to the game's environment.
/// Written with snake_case names; the times are ISO 8601 ("O") strings.
/// </summary>
internal sealed class DirectLaunchReceiptV01
{
    public string SchemaId { get; set; } = DirectSourcePreparation.LaunchReceiptSchema;
    public string NonceSha256 { get; set; } = string.Empty;
    public string OriginalSourceRoot { get; set; } = string.Empty;
    public string SourceManifestSha256 { get; set; } = string.Empty;
    public string SourceSessionIdentity { get; set; } = string.Empty;
    public string OnDemandCacheRelativePath { get; set; } = string.Empty;
    public string RoutingIndexSha256 { get; set; } = string.Empty;
    public string StartMifSha256 { get; set; } = string.Empty;
    public string GlobalBsaSha256 { get; set; } = string.Empty;
    public string AcdExeSha256 { get; set; } = string.Empty;
    public string EngineSha256 { get; set; } = string.Empty;
    public string IssuedUtc { get; set; } = string.Empty;
    public string ExpiresUtc { get; set; } = string.Empty;
}
