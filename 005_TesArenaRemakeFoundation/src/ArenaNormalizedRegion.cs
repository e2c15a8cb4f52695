/*
 * Holds one region of a level as an immutable value. The constructor copies seven values into
 * init-only properties, and Deconstruct hands them back in the same order, so positional patterns
 * line up with the constructor's parameters.
 */
namespace TesArenaRemake.Foundation;


public sealed record ArenaNormalizedRegion
{
    /// <summary>
    /// No argument is checked, so null strings or a negative CellCount are stored exactly as given.
    /// </summary>
    public ArenaNormalizedRegion(
        string RegionId,
        string LevelId,
        int CellCount,
        string FirstCellId,
        bool ContainsPlayerStart,
        bool ReachableWhenDoorsOpen,
        string Classification)
    {
        this.RegionId = RegionId;
        this.LevelId = LevelId;
        this.CellCount = CellCount;
        this.FirstCellId = FirstCellId;
        this.ContainsPlayerStart = ContainsPlayerStart;
        this.ReachableWhenDoorsOpen = ReachableWhenDoorsOpen;
        this.Classification = Classification;
    }

    public string RegionId { get; init; }

    public string LevelId { get; init; }

    public int CellCount { get; init; }

    public string FirstCellId { get; init; }

    public bool ContainsPlayerStart { get; init; }

    public bool ReachableWhenDoorsOpen { get; init; }

    /// <summary>
    /// Classification is free text, and record equality compares it along with every other
    /// property, so two regions that differ only here are unequal.
    /// </summary>
    public string Classification { get; init; }

    public void Deconstruct(
        out string RegionId,
        out string LevelId,
        out int CellCount,
        out string FirstCellId,
        out bool ContainsPlayerStart,
        out bool ReachableWhenDoorsOpen,
        out string Classification)
    {
        RegionId = this.RegionId;
        LevelId = this.LevelId;
        CellCount = this.CellCount;
        FirstCellId = this.FirstCellId;
        ContainsPlayerStart = this.ContainsPlayerStart;
        ReachableWhenDoorsOpen = this.ReachableWhenDoorsOpen;
        Classification = this.Classification;
    }
}
