/*
 * Names the fields and text alignments of the stat screen as two int enums without aliased
 * members.
 */
namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// AttributeStrength to AttributeLuck are 0 to 7 in ArenaAttributeIdV01 order, and members 0 to 16
/// match ArenaInGameCharacterSheetFieldIdV01; from 17 on they differ.
/// </summary>
public enum ArenaStatScreenFieldIdV01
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
    AttackValue,
    Charisma,
    DamageModifier,
    DefendChance,
    HealModifier,
    HealRate,
    HealthHealValue,
    /// <summary>
    /// MagicDefence (24) and MagicDefense (25) are separate values, so a check on one does not
    /// match the other.
    /// </summary>
    MagicDefence,
    MagicDefense,
    MaximumHealth,
    MaximumHits,
    MaximumMagicka,
    SpellPoints,
    StrengthDamageModifier,
    ToDefendValue,
    ToHitChance,
    ToHitValue,
}

public enum ArenaStatScreenTextAlignmentV01
{
    Left,
    Right
}
