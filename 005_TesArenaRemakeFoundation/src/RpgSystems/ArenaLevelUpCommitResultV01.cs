namespace TesArenaRemake.Foundation.RpgSystems;

/// <summary>Whether a pending level-up's allocation was written to the character; Code says why not.</summary>
public sealed class ArenaLevelUpCommitResultV01
{
    public bool Committed { get; set; }
    public string Code { get; set; } = "";
}
