namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>One creature type's combat entry: its level and agility bytes.</summary>
    public sealed record ArenaCreatureCombatAuthorityV01(byte OriginalDynamicActorType, byte LevelRaw, byte AgilityRaw);
}
