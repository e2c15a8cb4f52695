/*
 * Shows or hides generated debug overlays, which it finds as named children of this object. Every
 * renderer under the topology child follows TopologyVisible, while only the collision child's own
 * renderer follows CollisionVisible. Each toggle flips one flag and then reapplies both flags.
 */
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class NormalizedMapDebugOverlay : MonoBehaviour
    {
        public bool TopologyVisible = true;
        public bool CollisionVisible;
        public int TopologyEdgeCount;
        public int RegionCount;
        public int CollisionDescriptorCount;

        public void ToggleTopology()
        {
            TopologyVisible = !TopologyVisible;
            Apply();
        }

        public void ToggleCollision()
        {
            CollisionVisible = !CollisionVisible;
            Apply();
        }

        public void Apply()
        {
            Transform topology = transform.Find("GENERATED_TOPOLOGY_OVERLAY");
            if (topology != null)
            {
                // Passing true includes inactive children, so renderers in disabled parts of the
                // topology overlay are switched too.
                foreach (Renderer renderer in topology.GetComponentsInChildren<Renderer>(true))
                {
                    renderer.enabled = TopologyVisible;
                }
            }
            Transform collision = transform.Find("GENERATED_COLLISION_OVERLAY");
            // Only the collision child's own renderer is set, not its descendants; if the child or
            // its renderer is missing, this is skipped without error.
            Renderer collisionRenderer = collision == null ? null : collision.GetComponent<Renderer>();
            if (collisionRenderer != null)
            {
                collisionRenderer.enabled = CollisionVisible;
            }
        }
    }
}
