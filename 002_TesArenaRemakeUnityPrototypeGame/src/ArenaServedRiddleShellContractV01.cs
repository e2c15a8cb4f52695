namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>The shell's panel id of the source riddle panel.</summary>
public static class ArenaServedRiddleShellContractV01
{
    public const string PanelPublicId = "RIDDLE";
}
