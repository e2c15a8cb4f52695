namespace FenviZa.ArenaRebuilt.Bootstrap;

/// <summary>
/// GameFiles/direct-source.json: which validated original source and which on-demand cache the
/// prepared package belongs to. Written and read with snake_case names. The schema, version and
/// role fields start at DirectSourcePreparation's constants, which ValidatePrepared checks.
/// </summary>
internal sealed class DirectSourcePointerV01
{
    public string SchemaId { get; set; } = DirectSourcePreparation.PointerSchema;
    public string Version { get; set; } = "0.9.0";
    public string Architecture { get; set; } = DirectSourcePreparation.OnDemandArchitecture;
    public string ExternalSourceRole { get; set; } = DirectSourcePreparation.ExternalSourceRole;
    public string CacheRole { get; set; } = DirectSourcePreparation.CacheRole;
    public string SourceIdentityRole { get; set; } = DirectSourcePreparation.SourceIdentityRole;
    public string CacheRelativePath { get; set; } = string.Empty;
    public string SourceSessionIdentity { get; set; } = string.Empty;
    public string SourceManifestSha256 { get; set; } = string.Empty;
    public string StartMifSha256 { get; set; } = string.Empty;
    public string GlobalBsaSha256 { get; set; } = string.Empty;
    public string AcdExeSha256 { get; set; } = string.Empty;
    public int SourceFiles { get; set; }
    public long SourceBytes { get; set; }
    public string RuntimeRegistrySha256 { get; set; } = string.Empty;
    public string TargetManifestSha256 { get; set; } = string.Empty;
    public string RoutingIndexRelativePath { get; set; } = string.Empty;
    public string RoutingIndexSha256 { get; set; } = string.Empty;
}
