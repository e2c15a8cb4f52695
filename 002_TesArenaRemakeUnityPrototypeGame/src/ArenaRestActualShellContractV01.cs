namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>The shell's panel id of the rest panel.</summary>
public static class ArenaRestActualShellContractV01
{
    public const string PanelPublicId = "REST";
}
