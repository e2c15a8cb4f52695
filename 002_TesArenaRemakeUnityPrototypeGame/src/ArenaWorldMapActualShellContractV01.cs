namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>The shell's panel id of the world map panel.</summary>
public static class ArenaWorldMapActualShellContractV01
{
    public const string PanelPublicId = "WORLDMAP";
}
