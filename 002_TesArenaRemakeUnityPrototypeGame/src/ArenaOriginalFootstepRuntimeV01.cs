using System;
using TesArenaRemake.Foundation.PlayableRuntime;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    /// <summary>
    /// The step cadence: each change of position with ordinary ground movement advances the bob
    /// index, and every second bob step emits a footstep. A change of map or level, or Reset,
    /// starts a new cycle.
    /// </summary>
    public sealed class ArenaOriginalFootstepRuntimeV01
    {
        private const int BobStepsPerFootstep = 2;
        private string mapIdentity = "";
        private int lastX;
        private int lastY;
        private bool hasLast;

        public int EmissionCount { get; private set; }
        public int SourceBobIndex { get; private set; }

        public bool Project(string mapId, string levelId, ArenaPoint2 current, bool ordinaryGroundMovement)
        {
            string identity = (mapId ?? "") + "|" + (levelId ?? "");
            if (current == null) return false;
            if (!string.Equals(identity, mapIdentity, StringComparison.Ordinal) || !hasLast)
            {
                mapIdentity = identity;
                lastX = current.X; lastY = current.Y; hasLast = true;
                SourceBobIndex = 0;
                return false;
            }
            bool moved = current.X != lastX || current.Y != lastY;
            lastX = current.X; lastY = current.Y;
            if (!moved || !ordinaryGroundMovement) return false;
            SourceBobIndex = (SourceBobIndex + 1) % BobStepsPerFootstep;
            if (SourceBobIndex != 0) return false;
            EmissionCount++;
            return true;
        }

        public void Reset()
        {
            mapIdentity = "";
            hasLast = false;
            SourceBobIndex = 0;
        }
    }
}
