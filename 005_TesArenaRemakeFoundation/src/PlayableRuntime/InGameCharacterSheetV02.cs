/*
 * Names the in-game character sheet fields and text alignments as int enums without aliases.
 */
namespace TesArenaRemake.Foundation.PlayableRuntime;

/// <summary>
/// Members 0 to 16 match ArenaStatScreenFieldIdV01 by value; at 17 they part, Health here against
/// AttackValue there. Charisma (23) and DerivedCharisma (16) are separate fields.
/// </summary>
public enum ArenaInGameCharacterSheetFieldIdV01
{
    AttributeStrength,
    AttributeIntelligence,
    AttributeWillpower,
    AttributeAgility,
    AttributeSpeed,
    AttributeEndurance,
    AttributePersonality,
    AttributeLuck,
    DerivedDamage,
    DerivedMaxHits,
    DerivedSpellPoints,
    DerivedMagicDefense,
    DerivedToHit,
    DerivedToDefend,
    DerivedHealthHeal,
    DerivedHealModifier,
    DerivedCharisma,
    Health,
    Fatigue,
    Gold,
    Experience,
    Level,
    Agility,
    Charisma,
    Damage,
    Endurance,
    FatigueRecoveryAndMinimum,
    Intelligence,
    Luck,
    MagicResist,
    Magicka,
    MaximumHealth,
    Personality,
    RestHealthRegeneration,
    Speed,
    Strength,
    ToDefend,
    ToHit,
    Willpower,
}

public enum ArenaInGameCharacterSheetTextAlignmentV01
{
    Left,
    Right
}
