namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>The shell's panel id of the automap panel.</summary>
public static class ArenaAutomapActualShellContractV01
{
    public const string PanelPublicId = "AUTOMAP";
}
