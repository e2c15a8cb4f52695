using System.Collections.Generic;


namespace TesArenaRemake.Foundation
{

/// <summary>
/// Describes a report fingerprint with per-component SHA-256 hashes.
/// </summary>
public sealed record ArenaReportFingerprintMetadata(
    string Scheme,
    string Sha256,
    IReadOnlyDictionary<string, string> ComponentSha256,
    string DataBoundary)
{
}
}
