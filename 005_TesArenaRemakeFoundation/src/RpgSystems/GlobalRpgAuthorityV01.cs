/*
 * Holds the RPG contract, save schema and profile tags, the rule ids for random condition, magic
 * quality and loot, spell counts and record size, and the spell element and target byte enums.
 */
namespace TesArenaRemake.Foundation.RpgSystems;

public static class ArenaGlobalRpgAuthorityV01
{
    public const string Contract = "ARENA_MAGIC_AND_RPG_RUNTIME_CONTRACT_V01";
    public const string SaveSchema = "ARENA_GLOBAL_RPG_SAVE_SCHEMA_V01";
    public const string Profile = "CLASSIC_ORIGINAL";
    /// <summary>
    /// RandomConditionSelection and RandomMagicQualitySelection hold the same string, so comparing
    /// values cannot tell them apart.
    /// </summary>
    public const string RandomConditionSelection = "SOURCE_PROVEN_ITEM_RUNTIME_V02";
    public const string RandomMagicQualitySelection = "SOURCE_PROVEN_ITEM_RUNTIME_V02";
    public const string DynamicLoot = "SOURCE_PROVEN_ACD_LOCATION_LOOT_RUNTIME_V02";
    public const int OriginalSpellCount = 64;
    public const int OriginalEffectCount = 25;
    public const int CustomSpellCapacity = 32;
    public const int SpellRecordSize = 85;
}

/// <summary>
/// None is 5, not 0, so an unset element reads as Fire.
/// </summary>
public enum ArenaSpellElementV01 : byte
{
    Fire,
    Cold,
    Poison,
    Shock,
    Magic,
    None,
    NotApplicable,
    Air,
    Ice,
    Paralysis,
    Alteration,
}

/// <summary>
/// Members run from Caster 0 to AreaAtCaster 19, and DestroySentinel sits at 255, the byte maximum,
/// so a member added after it would not compile.
/// </summary>
public enum ArenaSpellTargetV01 : byte
{
    Caster,
    Touch,
    Ranged,
    AreaCaster,
    AreaRanged,
    AreaRangeExplosion,
    CasterOnly,
    EntireGroup,
    Land,
    Self,
    Target,
    TargetRange,
    TargetTouch,
    WholeArea,
    Single,
    Contact,
    Area,
    TargetArea,
    AreaAtTarget,
    AreaAtCaster,
    DestroySentinel = 255
}
