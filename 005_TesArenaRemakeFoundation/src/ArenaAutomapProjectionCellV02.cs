namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// One cell of an automap projection: its position, how it is drawn, how well it is revealed
    /// (0 is unrevealed, 21 fully revealed), the transition kind on it if any ("" otherwise) and
    /// its MAP1 word as hex text.
    /// </summary>
    public sealed record ArenaAutomapProjectionCellV02(
        int X,
        int Y,
        ArenaAutomapCellVisualV02 Visual,
        byte RevealGrade,
        string TransitionKind,
        string MapWord);
}
