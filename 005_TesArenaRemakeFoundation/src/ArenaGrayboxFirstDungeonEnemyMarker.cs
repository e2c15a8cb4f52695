/*
 * Describes one enemy marker as plain serialized fields on a GameObject: its source, kind, sector
 * and grid cell, and flags for original, active, dormant and combat-at-load state.
 */
using UnityEngine;

namespace TesArenaRemake.Foundation
{
    public sealed class ArenaGrayboxFirstDungeonEnemyMarker : MonoBehaviour
    {
        public string Scheme = "arena-graybox-first-dungeon-enemy-marker-v1";
        public string SourceId = "";
        public string Source = "";
        public string LogicalAsset = "";
        public string EnemyKind = "";
        public string SectorId = "";
        public int CellX;
        public int CellZ;
        public bool IsOriginalEnemy;
        public bool IsPocActive;
        public bool IsDormant;
        public bool CombatEnabledAtLoad;
        public string DataBoundary = "Unity-builder-local START.MIF enemy marker metadata only; stores logical asset names, sector ids, cells, and activation flags but no Arena asset bytes, raw grid records, texture pixels, palette RGB, mesh vertices, input logs, screenshots, save files, or Unity assets";
    }
}
