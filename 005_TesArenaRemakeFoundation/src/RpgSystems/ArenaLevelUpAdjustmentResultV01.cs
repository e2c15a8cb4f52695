namespace TesArenaRemake.Foundation.RpgSystems;

/// <summary>One bonus point moved in a pending level-up: whether it applied, whether the pool is now empty, and why.</summary>
public sealed class ArenaLevelUpAdjustmentResultV01
{
    public bool Applied { get; set; }
    public bool Completed { get; set; }
    public string Code { get; set; } = "";
}
