using UnityEngine;

namespace TesArenaRemake.Foundation
{
    // Generated Graybox-only diagnostics marker summarizing provisional player defeat and respawn feedback bindings.
    // It does not parse manifest marker files, save files, raw Arena assets, audio samples,
    // texture pixels, mesh vertices, user/input logs, or original art files.
    public sealed class ArenaGrayboxPlayerRespawnDiagnosticsMarker : MonoBehaviour
    {
        /// <summary>
        /// Scheme is a fixed identifier for this marker's layout; change it when the respawn fields
        /// below change meaning.
        /// </summary>
        public string Scheme = "arena-graybox-player-respawn-diagnostics-v1";
        /// <summary>
        /// Status is descriptive text held as data; nothing shown parses it.
        /// </summary>
        public string Status = "Builder-local Unity first-dungeon player defeat/respawn feedback binding for defeat state, releaseOverride force mode assignment with multicast delegate body multicast, QueuedForces forced-velocity decay envelope over nonClimbingState with stack build position carry during queued forces, respawn state, player_start respawn points, health restore, HUD defeat/respawn readout, and focused editor tests.";
        public string MissingPlayerRespawnChecks = "";
        public string RuntimeComponentName = "";
        public string RuntimeStateFields = "";
        public string DataBoundary = "Unity-builder-local Graybox diagnostics marker only; no save files, manifests, raw Arena asset bytes, replacement bytes, audio samples, texture pixels, mesh vertices, user/input logs, full paths, screenshots, or Unity asset payloads";

        /// <summary>
        /// PlayerStartMarkerCount matters here because player start markers serve as respawn
        /// points; with zero, RespawnPointConfigured has nothing to point at.
        /// </summary>
        public bool PlayablePawnRequested;
        public int PlayablePawnCount;
        public int PlayerStartMarkerCount;
        /// <summary>
        /// Flags only report bindings found by the builder; none of them triggers defeat or
        /// respawn.
        /// </summary>
        public bool DeathStateConfigured;
        public bool RespawnStateConfigured;
        public bool RespawnPointConfigured;
        public bool HealthRestoreConfigured;
        public bool HudFeedbackConfigured;
    }
}
