/*
 * Holds one character's mutable RPG state as plain settable properties.
 * ArenaGlobalRpgPersistenceV01 writes it to and reads it from snake_case JSON, and the magic
 * runtime reads and changes it in place during casts and effect ticks.
 */
using System.Collections.Generic;

namespace TesArenaRemake.Foundation.RpgSystems;

/// <summary>
/// A character's RPG state: race, class, level and experience, attributes, vitals, gold, items,
/// spellbook, active effects, conditions and the RPG random stream.
/// </summary>
public sealed class ArenaGlobalRpgStateV01
{
    /// <summary>
    /// Expired entries, with RemainingTicks at 0, stay in this list. Defence and resistance lookups
    /// take the last entry whose ticks are above zero.
    /// </summary>
    public List<ArenaActiveSpellEffectV01> ActiveEffects { get; set; } = new();
    public Dictionary<string, byte> AttributeRecoveryCeilingsEncoded { get; set; } = new();
    public Dictionary<string, byte> AttributesEncoded { get; set; } = new();
    public int ClassId { get; set; }
    public List<string> CustomSpellRecordsBase64 { get; set; } = new();
    public ArenaGlobalRpgDerivedStatsV01 Derived { get; set; } = new();
    public int DisplayLevel { get; set; }
    /// <summary>
    /// Unlike the collections, this starts null, as do the three pending properties below.
    /// </summary>
    public byte[] ElementalFullDamageChance { get; set; }
    public uint Experience { get; set; }
    public int FatigueStored { get; set; }
    public List<string> FavoriteItemInstanceIds { get; set; } = new();
    public HashSet<byte> FavoriteSpellIds { get; set; } = new();
    public uint Gold { get; set; }
    public bool HasPendingDoorSpell { get; set; }
    public int Health { get; set; }
    public ArenaIntoxicationStateV01 Intoxication { get; set; } = new();
    public double InvisibilityExposureFraction { get; set; }
    public int InvisibilityExposureTicks { get; set; }
    public List<ArenaRpgItemStateV01> Items { get; set; } = new();
    /// <summary>
    /// Incoming damage drains these points first, one for one, before it reaches health.
    /// </summary>
    public ushort MagicalShieldPoints { get; set; }
    public int Magicka { get; set; }
    public byte OriginalDynamicActorType { get; set; }
    public ArenaPendingDoorSpellV01 PendingDoorSpell { get; set; }
    public ArenaLevelUpAllocationStateV01 PendingLevelUp { get; set; }
    public ArenaOghmaAllocationStateV01 PendingOghmaAllocation { get; set; }
    public List<byte> PermanentConditionImmunities { get; set; } = new();
    public int RaceId { get; set; }
    /// <summary>
    /// RngState and RngConsumptionCount seed the stream for each resolved cast and are written back
    /// afterwards, so a reloaded state continues the same sequence.
    /// </summary>
    public ulong RngConsumptionCount { get; set; }
    public uint RngState { get; set; }
    public bool Silenced { get; set; }
    public int SkeletonKeyInteractionEffectWord { get; set; }
    public List<byte> Spellbook { get; set; } = new();
    public byte StoredLevel { get; set; }
    public int TempleBlessingHitThresholdAdjustment { get; set; }
}
