/*
 * Holds, as public fields Unity serializes on a component, a summary of how the first dungeon's
 * enemies are activated: spawn and key cells, sector counts, enemy counts split into original, Poc
 * and dormant groups, and policy text. It has no methods, and apart from the Scheme default every
 * value starts empty, zero or false.
 */
using UnityEngine;

namespace TesArenaRemake.Foundation
{
    public sealed class ArenaGrayboxFirstDungeonActivationMarker : MonoBehaviour
    {
        public string Scheme = "arena-graybox-first-dungeon-activation-marker-v1";
        public string Status = "";
        public string SourceMifName = "";
        public string DesignPacketPath = "";
        public string RoomPlanPath = "";
        public int PlayerSpawnCellX;
        public int PlayerSpawnCellZ;
        public int KeyCellX;
        public int KeyCellZ;
        public int SectorCount;
        public int PocActiveSectorCount;
        /// <summary>
        /// Original marker counts are kept apart from the Poc counts below, so source totals and
        /// activated totals can be read side by side.
        /// </summary>
        public int OriginalEnemyMarkerCount;
        public int OriginalRatMarkerCount;
        public int OriginalGoblinMarkerCount;
        public int PocActiveEnemyCount;
        public int PocRatEnemyCount;
        public int PocGoblinEnemyCount;
        public int DormantEnemyMarkerCount;
        public int ActiveEnemyCap;
        public bool AllOriginalEnemiesLiveAtLoad;
        public bool SectorActivationConfigured;
        public bool DormantOriginalMarkersPreserved;
        public bool PropsExcludedFromCombat;
        public string ActiveEnemyCells = "";
        public string DormantPolicy = "";
        public string DataBoundary = "";
    }
}
