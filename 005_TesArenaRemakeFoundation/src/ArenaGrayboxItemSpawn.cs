/*
 * Marks a collectible item. Collect flags it as collected, disables its colliders so it stops
 * taking part in collisions and triggers, and notifies its in-scene feedback component.
 */
using UnityEngine;

namespace TesArenaRemake.Foundation
{
    public sealed class ArenaGrayboxItemSpawn : MonoBehaviour
    {
        public string Id = "";
        public string Source = "";
        public bool IsCollected;
        public bool RewardApplied;
        public float HealthRewardAmount = 10.0f;
        public string RewardKind = "Health";

        public void Collect()
        {
            // RewardApplied is left as it is, because it is a separate flag from IsCollected.
            IsCollected = true;
            foreach (Collider collider in GetComponents<Collider>())
            {
                collider.enabled = false;
            }

            GetComponent<ArenaGrayboxInSceneFeedbackState>()?.MarkCollected();
        }
    }
}
