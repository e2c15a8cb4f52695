/*
 * Pairs a list of regions with a list of edges as one immutable value, and Deconstruct returns
 * them in constructor order.
 */
namespace TesArenaRemake.Foundation;

using System.Collections.Generic;

public sealed record ArenaNormalizedTopologyGraph
{
    public ArenaNormalizedTopologyGraph(
        IReadOnlyList<ArenaNormalizedRegion> Regions,
        IReadOnlyList<ArenaNormalizedTopologyEdge> Edges)
    {
        this.Regions = Regions;
        this.Edges = Edges;
    }

    public IReadOnlyList<ArenaNormalizedRegion> Regions { get; init; }

    /// <summary>
    /// Record equality calls each list's own Equals, which for ordinary lists and arrays checks
    /// identity. Two graphs built from separate lists with identical contents are therefore
    /// unequal.
    /// </summary>
    public IReadOnlyList<ArenaNormalizedTopologyEdge> Edges { get; init; }

    public void Deconstruct(
        out IReadOnlyList<ArenaNormalizedRegion> Regions,
        out IReadOnlyList<ArenaNormalizedTopologyEdge> Edges)
    {
        Regions = this.Regions;
        Edges = this.Edges;
    }
}
