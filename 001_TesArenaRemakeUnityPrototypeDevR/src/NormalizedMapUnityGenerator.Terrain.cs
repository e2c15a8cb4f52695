using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// Terrain mutations on the generated map: saved mutations hide destroyed source walls and
    /// floors and add created ones, a selection ray picks the cell a pending terrain spell changes,
    /// and created floors are offered as arrival support. Cells sit at integer local positions
    /// (x, *, y) under their LEVEL__ object, one Unity unit per cell, as the level builder places
    /// them.
    /// </summary>
    public sealed partial class NormalizedMapUnityGenerator
    {
        private const string CreatedTerrainPrefix = "ARENA_TERRAIN_MUTATION:";
        /// <summary>The profile's defaults, used when no presentation compiler is bound.</summary>
        private const float DefaultFloorToCeilingHeight = 0.78125f;
        private const float DefaultFloorThickness = 1f / 64f;
        private readonly Dictionary<(string Level, int X, int Y, string Role), GameObject> createdTerrain = new();
        private readonly List<GameObject> hiddenSourceTerrain = new();

        /// <summary>Presents every terrain mutation the state holds for the generated level.</summary>
        public void ApplyPersistentTerrainMutations(ArenaPersistentMapStateV01 state)
        {
            if (state == null) throw new ArgumentNullException(nameof(state));
            if (GeneratedRoot == null || LoadedPackage == null) return;
            // Surfaces of an earlier generated map are gone with its root.
            foreach (var stale in createdTerrain.Where(pair => pair.Value == null).Select(pair => pair.Key).ToArray())
                createdTerrain.Remove(stale);
            hiddenSourceTerrain.RemoveAll(value => value == null);
            foreach (var mutation in ArenaTerrainMagicRuntimeV01.Mutations(state, GeneratedLevelId))
                PresentMutation(mutation.LevelId, mutation.X, mutation.Y, mutation.WallPresent, mutation.FloorPresent);
        }

        /// <summary>The terrain kind of the cell last sampled (for example "Floor" or "WetChasm"); empty when none.</summary>
        public string CurrentTerrainTypeContext { get; private set; } = "";
        /// <summary>Whether the context was last reset for a map whose saved state was restored.</summary>
        public bool TerrainTypeContextRestored { get; private set; }

        /// <summary>
        /// Forgets the sampled terrain kind after a map load, so the next sample starts fresh; the
        /// flag records whether the load restored saved state.
        /// </summary>
        public void ResetTerrainTypeContext(bool restoredState)
        {
            CurrentTerrainTypeContext = "";
            TerrainTypeContextRestored = restoredState;
        }

        /// <summary>
        /// Samples the terrain kind of the cell under the sample position (the camera), or under
        /// the feet when the sample lies outside the generated level. A created floor counts as
        /// "Floor" and a created wall as "Wall".
        /// </summary>
        public void UpdateTerrainTypeContext(Vector3 samplePosition, Vector3 feetPosition)
        {
            if (GeneratedRoot == null || LoadedPackage == null) return;
            string levelId = string.IsNullOrEmpty(GeneratedLevelId)
                ? LoadedPackage.Levels.FirstOrDefault()?.LevelId
                : GeneratedLevelId;
            var level = LevelTransform(levelId);
            if (level == null) return;
            string kind = TerrainKindAt(level, levelId, samplePosition) ?? TerrainKindAt(level, levelId, feetPosition);
            CurrentTerrainTypeContext = kind ?? "";
        }

        private string TerrainKindAt(Transform level, string levelId, Vector3 worldPosition)
        {
            var local = level.InverseTransformPoint(worldPosition);
            int x = Mathf.RoundToInt(local.x);
            int y = Mathf.RoundToInt(local.z);
            if (createdTerrain.TryGetValue((levelId, x, y, "WALL"), out var wall) && wall != null) return "Wall";
            if (createdTerrain.TryGetValue((levelId, x, y, "FLOOR"), out var floor) && floor != null) return "Floor";
            return LoadedPackage.FloorDescriptors
                .FirstOrDefault(value => value.LevelId == levelId && value.X == x && value.Y == y && value.Role == "FLOOR")?.Kind;
        }

        public bool TryGetTypedFloorSupport(
            string levelId,
            int x,
            int y,
            out ArenaNormalizedSurfaceDescriptor floor,
            out Transform floorRoot)
        {
            floor = null;
            floorRoot = null;
            if (!createdTerrain.TryGetValue((levelId, x, y, "FLOOR"), out var created) || created == null) return false;
            floor = CreatedFloorDescriptor(levelId, x, y);
            floorRoot = created.transform;
            return true;
        }

        public (ArenaNormalizedSurfaceDescriptor Floor, Transform Root) RequireCreatedFloorSupport(string levelId, int x, int y)
        {
            if (!TryGetTypedFloorSupport(levelId, x, y, out var floor, out var root))
            {
                PresentMutation(levelId, x, y, null, true);
                if (!TryGetTypedFloorSupport(levelId, x, y, out floor, out root))
                    throw new InvalidOperationException("TERRAIN_CREATED_FLOOR_UNAVAILABLE:" + levelId + ":" + x + ":" + y);
            }
            return (floor, root);
        }

        /// <summary>The surface point and normal the ray hits within range on the generated map.</summary>
        public bool TryResolveTerrainSelection(Ray ray, float maximumDistance, ArenaTerrainMutationKindV01 kind, out Vector3 point, out Vector3 normal)
        {
            point = default;
            normal = default;
            if (GeneratedRoot == null || !Physics.Raycast(ray, out RaycastHit hit, maximumDistance)) return false;
            if (hit.collider == null || !hit.collider.transform.IsChildOf(GeneratedRoot)) return false;
            point = hit.point;
            normal = hit.normal;
            return true;
        }

        /// <summary>
        /// Commits the pending stage at the selected surface: walls and floors are destroyed in the
        /// cell behind the surface and created in the cell in front of it; a wall is never created
        /// in the cell the player or the camera stands in.
        /// </summary>
        public ArenaTerrainMagicCommitResultV01 CommitTerrainMutation(
            ArenaTerrainMagicPendingOperationV01 pending,
            ArenaPersistentMapStateV01 persistent,
            Vector3 point,
            Vector3 normal,
            Vector3 cameraPosition,
            Vector3 playerPosition)
        {
            if (pending == null) throw new ArgumentNullException(nameof(pending));
            if (persistent == null) throw new ArgumentNullException(nameof(persistent));
            var level = LevelTransform(pending.LevelId)
                ?? throw new InvalidOperationException("TERRAIN_MUTATION_LEVEL_NOT_GENERATED:" + pending.LevelId);
            bool creates = pending.Kind == ArenaTerrainMutationKindV01.CreateWall || pending.Kind == ArenaTerrainMutationKindV01.CreateFloor;
            var target = level.InverseTransformPoint(point + normal.normalized * (creates ? 0.5f : -0.5f));
            int x = Mathf.RoundToInt(target.x);
            int y = Mathf.RoundToInt(target.z);
            if (pending.Kind == ArenaTerrainMutationKindV01.CreateWall && (SameCell(level, playerPosition, x, y) || SameCell(level, cameraPosition, x, y)))
                return new ArenaTerrainMagicCommitResultV01(false, "TERRAIN_MAGIC_CELL_OCCUPIED", pending.Kind, pending.LevelId, x, y, pending.RemainingSelections, null, null);
            var result = ArenaTerrainMagicRuntimeV01.Commit(pending, persistent, x, y,
                WallPresent(persistent, pending.LevelId, x, y), FloorPresent(persistent, pending.LevelId, x, y));
            if (result.Accepted) PresentMutation(pending.LevelId, x, y, result.WallPresent, result.FloorPresent);
            return result;
        }

        private bool WallPresent(ArenaPersistentMapStateV01 persistent, string levelId, int x, int y)
        {
            var mutation = ArenaTerrainMagicRuntimeV01.Mutations(persistent, levelId).FirstOrDefault(value => value.X == x && value.Y == y);
            if (mutation?.WallPresent != null) return mutation.WallPresent.Value;
            return LoadedPackage.WallDescriptors.Any(value => value.LevelId == levelId && value.X == x && value.Y == y);
        }

        private bool FloorPresent(ArenaPersistentMapStateV01 persistent, string levelId, int x, int y)
        {
            var mutation = ArenaTerrainMagicRuntimeV01.Mutations(persistent, levelId).FirstOrDefault(value => value.X == x && value.Y == y);
            if (mutation?.FloorPresent != null) return mutation.FloorPresent.Value;
            return LoadedPackage.FloorDescriptors.Any(value => value.LevelId == levelId && value.X == x && value.Y == y
                && value.Role == "FLOOR" && !ArenaNormalizedMapImporterV02.IsChasmKind(value.Kind));
        }

        private void PresentMutation(string levelId, int x, int y, bool? wallPresent, bool? floorPresent)
        {
            var level = LevelTransform(levelId);
            if (level == null || LoadedPackage == null) return;
            if (wallPresent.HasValue)
                PresentSurface(level, levelId, x, y, "WALL", wallPresent.Value, LoadedPackage.WallDescriptors);
            if (floorPresent.HasValue)
                PresentSurface(level, levelId, x, y, "FLOOR", floorPresent.Value,
                    LoadedPackage.FloorDescriptors.Where(value => value.Role == "FLOOR").ToArray());
        }

        private void PresentSurface(Transform level, string levelId, int x, int y, string role, bool present,
            IReadOnlyList<ArenaNormalizedSurfaceDescriptor> sourceDescriptors)
        {
            var sources = sourceDescriptors
                .Where(value => value.LevelId == levelId && value.X == x && value.Y == y)
                .Select(value => level.Find(value.SurfaceId))
                .Where(value => value != null)
                .Select(value => value.gameObject)
                .ToArray();
            var key = (levelId, x, y, role);
            if (!present)
            {
                foreach (var source in sources.Where(value => value.activeSelf))
                {
                    source.SetActive(false);
                    hiddenSourceTerrain.Add(source);
                }
                if (createdTerrain.TryGetValue(key, out var created) && created != null) Destroy(created);
                createdTerrain.Remove(key);
                return;
            }
            if (sources.Any(value => value.activeSelf) || (createdTerrain.TryGetValue(key, out var existing) && existing != null)) return;
            float ceiling = PresentationCompiler?.RequiredProfile.FloorToCeilingHeight ?? DefaultFloorToCeilingHeight;
            float floorThickness = PresentationCompiler?.RequiredProfile.FloorThickness ?? DefaultFloorThickness;
            var surface = role == "WALL"
                ? CreateBox(level, CreatedTerrainPrefix + "WALL:" + x + ":" + y, levelId, "WALL", x, ceiling * 0.5f, y,
                    new Vector3(1f, ceiling, 1f), WallMaterial, true)
                : CreateBox(level, CreatedTerrainPrefix + "FLOOR:" + x + ":" + y, levelId, "FLOOR", x, -floorThickness * 0.5f, y,
                    new Vector3(1f, floorThickness, 1f), FloorMaterial, true);
            createdTerrain[key] = surface;
        }

        private ArenaNormalizedSurfaceDescriptor CreatedFloorDescriptor(string levelId, int x, int y)
        {
            return new ArenaNormalizedSurfaceDescriptor
            {
                SurfaceId = CreatedTerrainPrefix + "FLOOR:" + x + ":" + y,
                LevelId = levelId,
                Role = "FLOOR",
                Kind = "Floor",
                Collision = "WALKABLE",
                ColliderEnabled = true,
                X = x,
                Y = y
            };
        }

        private Transform LevelTransform(string levelId)
        {
            return GeneratedRoot == null || string.IsNullOrEmpty(levelId) ? null : GeneratedRoot.Find("LEVEL__" + levelId);
        }

        private static bool SameCell(Transform level, Vector3 worldPosition, int x, int y)
        {
            var local = level.InverseTransformPoint(worldPosition);
            return Mathf.RoundToInt(local.x) == x && Mathf.RoundToInt(local.z) == y;
        }
    }
}
