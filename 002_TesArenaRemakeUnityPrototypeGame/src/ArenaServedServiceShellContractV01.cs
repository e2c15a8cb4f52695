namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>The shell's panel id of the service (shop, temple, inn, guild) panel.</summary>
public static class ArenaServedServiceShellContractV01
{
    public const string PanelPublicId = "SERVICE";
}
