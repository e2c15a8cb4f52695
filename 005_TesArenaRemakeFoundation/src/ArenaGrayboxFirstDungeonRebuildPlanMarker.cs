/*
 * Stores the rebuild plan as serialized component data: source, packet, room-plan and texture
 * paths, sector ids for spawn, key, first combat, main combat and exit, policy text, spawn, key
 * and exit cells, and the counts the plan expects. It has no behaviour. Scheme takes its default
 * from a shared policy constant, TextureWorkOwner and DataBoundary start with fixed text, and
 * everything else starts empty, zero or false.
 */
using UnityEngine;

namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// Unity-local source-side plan marker for the S57.18 rebuild path. It keeps
    /// the text key and source-owned activation of Unity's dependency-only voxel
    /// PNG bridge separate without reading OpenCode raw Arena assets.
    /// </summary>
    public sealed class ArenaGrayboxFirstDungeonRebuildPlanMarker : MonoBehaviour
    {
        /// <summary>
        /// The constant is read when the component is constructed, so changing it only affects new
        /// components; values already saved on scene objects keep their stored text.
        /// </summary>
        public string Scheme = ArenaRuntimeActivationOwnershipPolicy.RebuildPlanScheme;
        public string Status = "";
        public string SourceMifName = "";
        public string DesignPacketPath = "";
        public string RoomPlanPath = "";
        public string TextureVaultPath = "";
        public string TextureWorkOwner = "OpenCode-owned bridge repairs; Unity consumes dependency-only PNGs only.";
        public string SpawnSectorId = "";
        public string KeySectorId = "";
        public string FirstCombatSectorId = "";
        public string MainCombatSectorId = "";
        public string ExitSectorId = "";
        public string RouteSummary = "";
        public string EnemyPlanSummary = "";
        public string RoomActivationPolicy = "";
        public string NavigationPolicy = "";
        public string TextureBoundaryPolicy = "";
        public bool TextureConversionOutOfScope;
        public int PlannedRoomCount;
        public int PlannedPlayableRouteRoomCount;
        public int PlayerSpawnCellX;
        public int PlayerSpawnCellZ;
        public int KeyCellX;
        public int KeyCellZ;
        public int ExitCellX;
        public int ExitCellZ;
        public int OriginalEnemyMarkerCount;
        public int OriginalRatMarkerCount;
        public int OriginalGoblinMarkerCount;
        public int PocActiveEnemyCount;
        public int DormantEnemyMarkerCount;
        public int ActiveEnemyCap;
        /// <summary>
        /// The Required counts hold targets the plan asks for, and are kept apart from the marker
        /// counts above.
        /// </summary>
        public int RequiredPocRatCount;
        public int RequiredPocGoblinCount;
        public int RequiredDoorCandidateCount;
        public int RequiredWetChasmCellCount;
        public string DataBoundary = "Unity-local source-side S57.18 rebuild-plan metadata only; it records dependency-only voxel PNG loading/facing intent, logical room plans, activation policy, spawn/key/combat/reward/exit waypoints, navigation intent, original enemy-marker planning, and entry/read/build gates without Arena asset bytes, raw MIF grid records, texture pixels, palette RGB, generated mesh arrays, generated scene writes, cinematic runtime, audio decode, input logs, screenshots, save files, Unity assets, or OpenCode-owned texture conversion changes";
    }
}
