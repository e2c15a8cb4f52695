namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>The shell's panel id of the spellmaker panel.</summary>
public static class ArenaSpellUiActualAuthorityV02
{
    public const string PanelPublicId = "SPELLMAKER";
}
