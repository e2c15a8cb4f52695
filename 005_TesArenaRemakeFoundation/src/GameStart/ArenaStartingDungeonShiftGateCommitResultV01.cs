namespace TesArenaRemake.Foundation.GameStart;

/// <summary>Whether the shift gate was committed, with the code that says why not.</summary>
public sealed class ArenaStartingDungeonShiftGateCommitResultV01
{
    public bool Committed { get; set; }
    public string Code { get; set; } = "";
}
