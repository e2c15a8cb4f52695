namespace TesArenaRemake.Foundation.RpgSystems;

/// <summary>
/// The character values derived from attributes, race, class and level: maximum health, magicka and
/// fatigue, encumbrance and the strength damage addend.
/// </summary>
public sealed class ArenaGlobalRpgDerivedStatsV01
{
    public byte Encumbrance { get; set; }
    public int MaximumFatigueStored { get; set; }
    public int MaximumHealth { get; set; }
    public int MaximumMagicka { get; set; }
    public int StrengthDamageAddend { get; set; }
}
