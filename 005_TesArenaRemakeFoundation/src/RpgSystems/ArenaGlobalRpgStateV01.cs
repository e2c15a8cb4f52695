using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.Modding;
using TesArenaRemake.Foundation.P27;
using TesArenaRemake.Foundation.CombatSimulation;
using TesArenaRemake.Foundation;

namespace TesArenaRemake.Foundation.RpgSystems;

public sealed class ArenaGlobalRpgStateV01
{
    public int Health { get; set; }
    public int Magicka { get; set; }
    public int FatigueStored { get; set; }
    public object Derived { get; set; } // ??
    public List<ArenaActiveSpellEffectV01> ActiveEffects { get; set; } = new(); // coll
    public int InvisibilityExposureTicks { get; set; }
    public double InvisibilityExposureFraction { get; set; }
    public uint RngState { get; set; }
    public ulong RngConsumptionCount { get; set; }
    public List<byte> PermanentConditionImmunities { get; set; } = new(); // coll
    public List<string> ElementalFullDamageChance { get; set; } = new(); // coll??
    public uint Experience { get; set; }
    public int DisplayLevel { get; set; }
    public int ClassId { get; set; }
    public byte StoredLevel { get; set; }
    public ArenaIntoxicationStateV01 Intoxication { get; set; }
    public int RaceId { get; set; }
    public Dictionary<string, byte> AttributesEncoded { get; set; } = new(); // coll
    public ushort MagicalShieldPoints { get; set; }
    public ArenaOghmaAllocationStateV01 PendingOghmaAllocation { get; set; }
    public object PendingLevelUp { get; set; } // ??
    public List<object> Items { get; set; } = new();
    public Dictionary<string, byte> AttributeRecoveryCeilingsEncoded { get; set; } = new(); // coll
    public uint Gold { get; set; }
    public ArenaPendingDoorSpellV01 PendingDoorSpell { get; set; }
    public int SkeletonKeyInteractionEffectWord { get; set; }
    public bool HasPendingDoorSpell { get; set; }
    public bool Silenced { get; set; }
    public object TempleBlessingHitThresholdAdjustment { get; set; } // ??
    public List<string> CustomSpellRecordsBase64 { get; set; } = new(); // coll
}
