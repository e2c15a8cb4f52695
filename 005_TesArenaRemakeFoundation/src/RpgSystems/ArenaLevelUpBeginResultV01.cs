namespace TesArenaRemake.Foundation.RpgSystems;

/// <summary>Whether experience crossed the next level's threshold and a level-up began; Code says why not.</summary>
public sealed class ArenaLevelUpBeginResultV01
{
    public bool Advanced { get; set; }
    public string Code { get; set; } = "";
}
