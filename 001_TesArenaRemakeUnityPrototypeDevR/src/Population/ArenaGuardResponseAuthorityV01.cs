using System;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;

namespace TesArenaRemake.Foundation.Population;

/// <summary>
/// The city guard's answer to lethal violence or a noticed theft: whether a guard appears, the
/// countdown queue before the batch arrives, the batch (guard type, level and count), the cell each
/// guard takes around the incident and the transient actor each guard becomes.
/// Plain choices, stated where made: the appearance chance, the queue length, the batch size and
/// the search radius are not taken from any table.
/// </summary>
public static class ArenaGuardResponseAuthorityV01
{
    /// <summary>Plain choice: the batch arrives this many street updates after the queue is armed.</summary>
    public const byte QueueUpdates = 30;
    /// <summary>Plain choice: guards are placed at most this many cells from the incident.</summary>
    public const int PlacementRadiusCells = 6;

    /// <summary>Plain choice: a 25 % chance plus 5 % per player level, at most 100 %; roll is 0..99.</summary>
    public static ArenaGuardAppearanceDecisionV01 EvaluateAppearance(int playerLevel, int roll)
    {
        int chance = Math.Clamp(25 + 5 * Math.Max(0, playerLevel), 0, 100);
        return new ArenaGuardAppearanceDecisionV01(chance, roll < chance);
    }

    public static ArenaGuardQueueStateV01 ArmQueue()
    {
        return new ArenaGuardQueueStateV01(QueueUpdates, true);
    }

    /// <summary>Counts the queue down; the update that reaches zero on an armed queue invokes the callback.</summary>
    public static ArenaGuardQueueTickV01 AdvanceQueue(ArenaGuardQueueStateV01 state)
    {
        if (state.UpdatesRemaining == 0) return new ArenaGuardQueueTickV01(state, false);
        byte remaining = (byte)(state.UpdatesRemaining - 1);
        if (remaining == 0) return new ArenaGuardQueueTickV01(default, state.CallbackArmed);
        return new ArenaGuardQueueTickV01(new ArenaGuardQueueStateV01(remaining, state.CallbackArmed), false);
    }

    /// <summary>
    /// Plain choice: the guard type is the city type index, the level rises with the city type and
    /// one to three guards come, drawn from the stream.
    /// </summary>
    public static ArenaGuardBatchPlanV01 CreateBatchPlan(int cityTypeIndex, ArenaCitizenRngV01 rng)
    {
        if (rng == null) throw new ArgumentNullException(nameof(rng));
        int type = Math.Max(0, cityTypeIndex);
        int count = 1 + rng.NextUInt16() % 3;
        return new ArenaGuardBatchPlanV01(type, 1 + type * 5, count);
    }

    /// <summary>
    /// Searches rings of growing radius around the incident cell, each ring in row order, and takes
    /// the first cell the callback accepts.
    /// </summary>
    public static ArenaGuardPlacementResultV01 SelectPlacement(int originCellX, int originCellY, Func<int, int, bool> accepts)
    {
        if (accepts == null) throw new ArgumentNullException(nameof(accepts));
        int ordinal = 0;
        int rejected = 0;
        for (int radius = 1; radius <= PlacementRadiusCells; radius++)
        {
            for (int dy = -radius; dy <= radius; dy++)
            {
                for (int dx = -radius; dx <= radius; dx++)
                {
                    if (Math.Max(Math.Abs(dx), Math.Abs(dy)) != radius) continue;
                    int x = originCellX + dx;
                    int y = originCellY + dy;
                    if (x >= 0 && y >= 0 && accepts(x, y))
                        return new ArenaGuardPlacementResultV01(true, ordinal, x, y, rejected);
                    ordinal++;
                    rejected++;
                }
            }
        }
        return new ArenaGuardPlacementResultV01(false, ordinal, originCellX, originCellY, rejected);
    }

    public static ArenaActorInstance CreateTransientGuard(
        string mapId,
        int levelIndex,
        long eventSequence,
        ArenaGuardPlacementResultV01 placement,
        ArenaGuardBatchPlanV01 batch,
        ArenaCitizenRngV01 rng,
        float elevation)
    {
        if (!placement.Placed) throw new ArgumentException("A placed guard cell is required.", nameof(placement));
        if (rng == null) throw new ArgumentNullException(nameof(rng));
        // Four cardinal facings drawn from the stream.
        int facing = rng.NextUInt16() % 4 * 90;
        string id = mapId + ":GUARD:" + levelIndex + ":" + eventSequence.ToString("D4");
        return new ArenaActorInstance
        {
            SchemaId = "ARENA_NORMALIZED_ENTITY_INSTANCE_SCHEMA_V01",
            StableInstanceId = id,
            SourceRecordId = "CITY_GUARD_TYPE_" + batch.GuardType,
            MapId = mapId,
            Level = levelIndex,
            Cell = new ArenaPopulationCell { X = placement.CellX, Y = placement.CellY },
            SubcellPosition = new ArenaPopulationSubcell { X = .5f, Y = .5f },
            Elevation = elevation,
            Disposition = "GUARD_RESPONSE_ACTOR",
            AuthorityProvenance = new[] { "ARENA_GUARD_RESPONSE_AUTHORITY_V01" },
            ActorKind = "HUMANOID",
            SourceActorLevel = batch.GuardLevel,
            SourceActorLevelAuthority = "GUARD_RESPONSE_BATCH_PLAN",
            InitialFacingDegrees = facing,
            InitialFacingAuthority = "GUARD_RESPONSE_RNG_CARDINAL",
            SpawnMode = "GUARD_RESPONSE",
            ActivationState = "ACTIVE_HOSTILE",
            HostilityFaction = "CITY_GUARD",
            PersistenceProfileId = "ARENA-PERSISTENCE-ACTOR-V01",
            RespawnAuthorityState = "TRANSIENT_NO_RESPAWN"
        };
    }
}
