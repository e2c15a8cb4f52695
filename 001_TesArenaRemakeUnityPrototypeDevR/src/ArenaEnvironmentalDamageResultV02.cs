namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>Environmental damage applied to the player; Code explains a refusal.</summary>
    public sealed record ArenaEnvironmentalDamageResultV02(bool Committed, int DamageApplied, string Code);
}
