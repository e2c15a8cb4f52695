/*
 * Tracks the first-dungeon goal of collecting items, defeating enemies and reaching an exit.
 * CaptureProgress copies the item and defeat totals from the player controller, derives the exit
 * count from a latch, decides completion and rebuilds the status line. MarkExitReached sets that
 * latch first and then calls CaptureProgress.
 */
using System;
using UnityEngine;

namespace TesArenaRemake.Foundation
{
    public sealed class ArenaGrayboxFirstDungeonObjectiveState : MonoBehaviour
    {
        public string Scheme = "arena-graybox-first-dungeon-objective-v1";
        public string ObjectiveText = "Collect loot, defeat the enemy, then find the exit";
        public int RequiredItemCount = 1;
        public int RequiredDefeatedEnemyCount = 1;
        public int RequiredExitCount = 1;
        public int CurrentItemCount;
        public int CurrentDefeatedEnemyCount;
        public int CurrentExitCount;
        public bool HasReachedExit;
        public bool IsObjectiveComplete;
        public string LastExitTransitionId = "";
        public string LastObjectiveStatus = "Find loot, defeat the enemy, then exit";
        public string DataBoundary = "Unity-builder-local first-dungeon objective state only; stores generated completion counters and transition ids but no save files, raw Arena asset bytes, replacement bytes, audio samples, texture pixels, mesh vertices, input logs, user activity logs, full paths, screenshots, or Unity assets";

        /// <summary>
        /// Completion needs all three counts at or above their requirements. Example with the
        /// defaults: 1 item, 0 defeats and the exit reached give false, with the status "Loot 1/1 |
        /// Enemies 0/1 | Exit 1/1". Without the latch, the exit count resets to 0.
        /// </summary>
        public bool CaptureProgress(ArenaGrayboxPlayerController player)
        {
            CurrentItemCount = player.CollectedItemCount;
            CurrentDefeatedEnemyCount = player.DefeatedEntityCount;
            CurrentExitCount = HasReachedExit ? Math.Max(CurrentExitCount, 1) : 0;
            IsObjectiveComplete = CurrentItemCount >= RequiredItemCount
                && CurrentDefeatedEnemyCount >= RequiredDefeatedEnemyCount
                && CurrentExitCount >= RequiredExitCount;

            LastObjectiveStatus = IsObjectiveComplete
                ? "Dungeon slice complete"
                : BuildProgressStatus();
            return IsObjectiveComplete;
        }

        public bool MarkExitReached(ArenaGrayboxPlayerController player, ArenaGrayboxLevelTransitionMarker transition)
        {
            // HasReachedExit is never cleared by this class, so later CaptureProgress calls keep
            // counting the exit.
            HasReachedExit = true;
            CurrentExitCount = Math.Max(CurrentExitCount, 1);
            // A blank or whitespace-only id is recorded as transition:exit.
            LastExitTransitionId = string.IsNullOrWhiteSpace(transition.Id) ? "transition:exit" : transition.Id;
            return CaptureProgress(player);
        }

        private string BuildProgressStatus()
        {
            return $"Loot {CurrentItemCount}/{RequiredItemCount} | Enemies {CurrentDefeatedEnemyCount}/{RequiredDefeatedEnemyCount} | Exit {CurrentExitCount}/{RequiredExitCount}";
        }
    }
}
