/*
 * Declares plain data carriers for random encounters and quest interactions. Two immutable results
 * pair a random-encounter dispatch with its selection, placement, materialized actors and
 * random-generator state. Three mutable property bags describe an interaction with a quest anchor
 * item, a quest actor or a quest role. None of the types has behaviour beyond storing values.
 */
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.Population;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport;

/// <summary>
/// Every property is get-only and is assigned once in the constructor. Nothing is validated, so
/// null arguments are stored as given.
/// </summary>
public sealed class ArenaRandEncounterProductSpawnResultV01
{
    public long EncounterEventSequence { get; }
    public ArenaRandEncounterSelectionV01 Selection { get; }
    public ArenaRandEncounterPlacementBatchV01 Placement { get; }
    public ArenaEncounterActorMaterializationV01 Materialization { get; }
    /// <summary>
    /// RngPoststate and RngConsumptionCount are stored exactly as passed in. Nothing here checks
    /// them against Selection or Placement.
    /// </summary>
    public uint RngPoststate { get; }
    public ulong RngConsumptionCount { get; }

    public ArenaRandEncounterProductSpawnResultV01(
        long encounterEventSequence,
        ArenaRandEncounterSelectionV01 selection,
        ArenaRandEncounterPlacementBatchV01 placement,
        ArenaEncounterActorMaterializationV01 materialization,
        uint rngPoststate,
        ulong rngConsumptionCount)
    {
        EncounterEventSequence = encounterEventSequence;
        Selection = selection;
        Placement = placement;
        Materialization = materialization;
        RngPoststate = rngPoststate;
        RngConsumptionCount = rngConsumptionCount;
    }
}

/// <summary>
/// Pairs a dispatch outcome with the product spawn built from it. The constructor accepts either
/// argument as null.
/// </summary>
public sealed class ArenaRandEncounterProductDispatchResultV01
{
    public ArenaRandEncounterDispatchResultV01 Dispatch { get; }
    public ArenaRandEncounterProductSpawnResultV01 Spawn { get; }

    public ArenaRandEncounterProductDispatchResultV01(
        ArenaRandEncounterDispatchResultV01 dispatch,
        ArenaRandEncounterProductSpawnResultV01 spawn)
    {
        Dispatch = dispatch;
        Spawn = spawn;
    }
}

public sealed class ArenaQuestAnchorProductInteractionV01
{
    /// <summary>
    /// Each string property here defaults to an empty string rather than null, so unset fields
    /// compare equal to "". The ints start at 0, so an unset instance reads as level 0, cell (0,0).
    /// </summary>
    public string MapId { get; set; } = "";
    public int LevelIndex { get; set; }
    public int CellX { get; set; }
    public int CellY { get; set; }
    public string LevelId { get; set; } = "";
    public string SemanticItemId { get; set; } = "";
    public int SourceItemId { get; set; }
    public string SourceRecordId { get; set; } = "";
    public string StableInstanceId { get; set; } = "";
}

public sealed class ArenaQuestActorProductInteractionV01
{
    public string QuestId { get; set; } = "";
    public ArenaGeneratedQuestObjectiveKindV01 ObjectiveKind { get; set; }
    public string SemanticActorId { get; set; } = "";
    public string RuntimeStableActorId { get; set; } = "";
    public string MapId { get; set; } = "";
    public bool Defeated { get; set; }
    /// <summary>
    /// Set when the interaction reports damage that was just dealt; Health and MaximumHealth are
    /// the actor's values after it, and OriginalClassId is -1 for a creature.
    /// </summary>
    public bool DamageCommitted { get; set; }
    /// <summary>
    /// The default of -1 matches the creature value described above, so an instance whose class id
    /// is never set reads as a creature.
    /// </summary>
    public int OriginalClassId { get; set; } = -1;
    public int Health { get; set; }
    public int MaximumHealth { get; set; }
}

public sealed class ArenaQuestRoleProductInteractionV01
{
    public string SemanticRole { get; set; } = "";
    public string CityName { get; set; } = "";
    public string StableInstanceId { get; set; } = "";
    public string SourceRecordId { get; set; } = "";
    public string ServiceProfileId { get; set; } = "";
    public string SpeakerName { get; set; } = "";
    public bool WorkRumorEntry { get; set; }
    /// <summary>
    /// Defaults to -1 rather than 0, so an unset index is distinct from entity index 0.
    /// </summary>
    public int OriginalEntityIndex { get; set; } = -1;
}
