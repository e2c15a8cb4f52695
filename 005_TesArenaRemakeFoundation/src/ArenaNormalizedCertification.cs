/*
 * Holds ten string results in one immutable record that compares equal only when all ten fields
 * match.
 */
namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// Positional parameters become init-only properties, so each value is fixed when the record is
    /// built.
    /// </summary>
    public sealed record ArenaNormalizedCertification(
        string SourceIdentity,
        string DecodeDeterminism,
        string StableIdDeterminism,
        string Topology,
        string Geometry,
        string Collision,
        string Doors,
        string PlayerStart,
        string Transitions,
        string RawPayloadEmbedded);
}
