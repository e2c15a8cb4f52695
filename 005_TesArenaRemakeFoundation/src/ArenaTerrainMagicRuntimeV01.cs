using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.Foundation;

/// <summary>
/// Terrain magic: spells that create or destroy walls and floors. A cast begins a pending
/// operation (one selection stage per terrain effect); each accepted selection records a mutation
/// in the map's persistent state and consumes one selection. Mutations are kept in
/// ArenaPersistentMapStateV01.TerrainMutationByKey under "LEVEL|X|Y" with the value
/// "WALL=w;FLOOR=f", where w and f are 1 (present), 0 (absent) or - (unchanged); they decide the
/// walkability of their cells over the source map. Wilderness windows share one terrain view.
/// The project names no spell effect that mutates terrain, so TryKind accepts no effect slot and
/// no spell begins a terrain operation; the mutation state and its walkability rules work for
/// any mutation recorded in saved or handed-over state.
/// </summary>
public static class ArenaTerrainMagicRuntimeV01
{
    public const string WildernessWindowPrefix = "ARENA-MAP-WILDERNESS-WINDOW-V01:";
    /// <summary>Plain choice: each terrain effect allows one selection.</summary>
    public const int SelectionsPerEffect = 1;

    public static bool TryKind(ArenaSpellEffectSlotV01 effect, out ArenaTerrainMutationKindV01 kind)
    {
        kind = default;
        return false;
    }

    public static bool HasTerrainEffects(ArenaSpellDefinitionV01 spell)
    {
        return spell?.Effects != null && spell.Effects.Any(value => value.Active && TryKind(value, out _));
    }

    public static ArenaTerrainMagicBeginResultV01 BeginPrepared(ArenaSpellDefinitionV01 spell, string levelId, ArenaPreparedCastV01 preparedCast)
    {
        if (spell == null) throw new ArgumentNullException(nameof(spell));
        var stages = new List<ArenaTerrainMagicSelectionStageV01>();
        var others = new List<ArenaSpellEffectSlotV01>();
        foreach (var effect in spell.Effects)
        {
            if (!effect.Active) continue;
            if (TryKind(effect, out var kind)) stages.Add(new ArenaTerrainMagicSelectionStageV01 { Kind = kind, RemainingSelections = SelectionsPerEffect });
            else others.Add(effect);
        }
        if (stages.Count == 0 || string.IsNullOrWhiteSpace(levelId))
            return new ArenaTerrainMagicBeginResultV01(ArenaEffectResolutionV01.RejectedInvalidTarget, 0, null, "TERRAIN_MAGIC_NO_TERRAIN_EFFECT") { PreparedCast = preparedCast };
        var pending = new ArenaTerrainMagicPendingOperationV01 { SpellId = spell.OriginalId, LevelId = levelId, Stages = stages };
        ArenaSpellDefinitionV01 nonTerrain = null;
        if (others.Count > 0)
        {
            nonTerrain = new ArenaSpellDefinitionV01
            {
                BehaviorFlagsHigh = spell.BehaviorFlagsHigh,
                BehaviorFlagsLow = spell.BehaviorFlagsLow,
                Effects = others,
                Element = spell.Element,
                OriginalId = spell.OriginalId,
                OriginalName = spell.OriginalName,
                StoredPointCost = spell.StoredPointCost,
                Target = spell.Target
            };
        }
        return new ArenaTerrainMagicBeginResultV01(ArenaEffectResolutionV01.Accepted, 0, pending, "TERRAIN_MAGIC_PENDING")
        {
            PreparedCast = preparedCast,
            NonTerrainSpell = nonTerrain
        };
    }

    /// <summary>
    /// Records the pending stage's mutation at the cell and consumes one selection. A cell
    /// already in the kind's result state is refused and consumes nothing.
    /// </summary>
    public static ArenaTerrainMagicCommitResultV01 Commit(
        ArenaTerrainMagicPendingOperationV01 pending,
        ArenaPersistentMapStateV01 persistent,
        int x,
        int y,
        bool wallPresentNow,
        bool floorPresentNow)
    {
        if (pending == null) throw new ArgumentNullException(nameof(pending));
        if (persistent == null) throw new ArgumentNullException(nameof(persistent));
        var kind = pending.Kind;
        bool? wall = null;
        bool? floor = null;
        bool changes;
        switch (kind)
        {
            case ArenaTerrainMutationKindV01.CreateWall: changes = !wallPresentNow; wall = true; break;
            case ArenaTerrainMutationKindV01.DestroyWall: changes = wallPresentNow; wall = false; break;
            case ArenaTerrainMutationKindV01.CreateFloor: changes = !floorPresentNow; floor = true; break;
            default: changes = floorPresentNow; floor = false; break;
        }
        if (pending.RemainingSelections <= 0 || !changes)
            return new ArenaTerrainMagicCommitResultV01(false, "TERRAIN_MAGIC_SURFACE_REJECTED", kind, pending.LevelId, x, y, pending.RemainingSelections, null, null);
        var existing = Mutation(persistent, pending.LevelId, x, y);
        bool? mergedWall = wall ?? existing?.WallPresent;
        bool? mergedFloor = floor ?? existing?.FloorPresent;
        persistent.TerrainMutationByKey[Key(pending.LevelId, x, y)] = Encode(mergedWall, mergedFloor);
        persistent.MutationSequence++;
        pending.ConsumeAcceptedSelection();
        return new ArenaTerrainMagicCommitResultV01(true, "TERRAIN_MAGIC_MUTATION_COMMITTED", kind, pending.LevelId, x, y, pending.RemainingSelections, mergedWall, mergedFloor);
    }

    public static IReadOnlyList<ArenaTerrainMutationProjectionV01> Mutations(ArenaPersistentMapStateV01 persistent, string levelId)
    {
        if (persistent?.TerrainMutationByKey == null) return Array.Empty<ArenaTerrainMutationProjectionV01>();
        var result = new List<ArenaTerrainMutationProjectionV01>();
        foreach (var pair in persistent.TerrainMutationByKey.OrderBy(value => value.Key, StringComparer.Ordinal))
        {
            var mutation = Decode(pair.Key, pair.Value);
            if (mutation != null && string.Equals(mutation.LevelId, levelId, StringComparison.Ordinal)) result.Add(mutation);
        }
        return result;
    }

    /// <summary>
    /// A created wall blocks; a removed floor blocks; a destroyed wall opens the cell unless its
    /// floor is removed; a created floor opens a cell with no wall. Without a mutation the source
    /// result stands.
    /// </summary>
    public static bool ResolveTraversability(ArenaPersistentMapStateV01 persistent, string levelId, int x, int y, bool sourceTraversable)
    {
        var mutation = Mutation(persistent, levelId, x, y);
        if (mutation == null) return sourceTraversable;
        if (mutation.WallPresent == true || mutation.FloorPresent == false) return false;
        if (mutation.WallPresent == false || mutation.FloorPresent == true) return true;
        return sourceTraversable;
    }

    /// <summary>A chasm cell may hold the player only where a floor was created over it.</summary>
    public static bool IsTypedChasmOccupancyAllowed(ArenaPersistentMapStateV01 persistent, ArenaNormalizedCell cell)
    {
        if (cell == null) throw new ArgumentNullException(nameof(cell));
        return Mutation(persistent, cell.LevelId, cell.X, cell.Y)?.FloorPresent == true;
    }

    /// <summary>A source dry chasm may hold the player unless a wall was created in it or its floor removed.</summary>
    public static bool IsSourceDryChasmOccupancyAllowed(ArenaPersistentMapStateV01 persistent, ArenaNormalizedCell cell)
    {
        if (cell == null) throw new ArgumentNullException(nameof(cell));
        var mutation = Mutation(persistent, cell.LevelId, cell.X, cell.Y);
        return mutation == null || (mutation.WallPresent != true && mutation.FloorPresent != false);
    }

    /// <summary>Gives every wilderness window the union of all windows' terrain mutations (ordinal key order decides ties).</summary>
    public static void SynchronizeWildernessWindows(ArenaWorldRuntimeStateV01 world)
    {
        if (world == null) throw new ArgumentNullException(nameof(world));
        var union = WildernessUnion(world);
        foreach (var pair in world.Maps)
        {
            if (!pair.Key.StartsWith(WildernessWindowPrefix, StringComparison.Ordinal) || pair.Value == null) continue;
            pair.Value.TerrainMutationByKey = new Dictionary<string, string>(union, StringComparer.Ordinal);
        }
    }

    /// <summary>A state holding the wilderness terrain as the window with this map id would see it.</summary>
    public static ArenaPersistentMapStateV01 WildernessTerrainView(ArenaWorldRuntimeStateV01 world, string mapId)
    {
        if (world == null) throw new ArgumentNullException(nameof(world));
        return new ArenaPersistentMapStateV01
        {
            MapId = mapId ?? "",
            TerrainMutationByKey = new Dictionary<string, string>(WildernessUnion(world), StringComparer.Ordinal)
        };
    }

    private static Dictionary<string, string> WildernessUnion(ArenaWorldRuntimeStateV01 world)
    {
        var union = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in world.Maps.OrderBy(value => value.Key, StringComparer.Ordinal))
        {
            if (!pair.Key.StartsWith(WildernessWindowPrefix, StringComparison.Ordinal) || pair.Value?.TerrainMutationByKey == null) continue;
            foreach (var mutation in pair.Value.TerrainMutationByKey) union[mutation.Key] = mutation.Value;
        }
        return union;
    }

    private static ArenaTerrainMutationProjectionV01 Mutation(ArenaPersistentMapStateV01 persistent, string levelId, int x, int y)
    {
        if (persistent?.TerrainMutationByKey == null) return null;
        return persistent.TerrainMutationByKey.TryGetValue(Key(levelId, x, y), out var value) ? Decode(Key(levelId, x, y), value) : null;
    }

    private static string Key(string levelId, int x, int y)
    {
        return (levelId ?? "") + "|" + x.ToString(CultureInfo.InvariantCulture) + "|" + y.ToString(CultureInfo.InvariantCulture);
    }

    private static string Encode(bool? wall, bool? floor)
    {
        return "WALL=" + Flag(wall) + ";FLOOR=" + Flag(floor);
    }

    private static string Flag(bool? value) => value == null ? "-" : value.Value ? "1" : "0";

    private static ArenaTerrainMutationProjectionV01 Decode(string key, string value)
    {
        string[] parts = key.Split('|');
        if (parts.Length != 3 ||
            !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int x) ||
            !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int y))
            return null;
        bool? wall = null, floor = null;
        foreach (string field in (value ?? "").Split(';'))
        {
            string[] pair = field.Split('=');
            if (pair.Length != 2) continue;
            bool? flag = pair[1] == "1" ? true : pair[1] == "0" ? false : null;
            if (pair[0] == "WALL") wall = flag;
            else if (pair[0] == "FLOOR") floor = flag;
        }
        return new ArenaTerrainMutationProjectionV01(parts[0], x, y, wall, floor);
    }
}
