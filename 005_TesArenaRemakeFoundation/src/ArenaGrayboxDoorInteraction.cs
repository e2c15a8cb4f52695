/*
 * Toggle flips IsOpen and applies it. Opening hides every child renderer and turns off the
 * object's solid colliders so the doorway can be passed, while its trigger colliders stay enabled.
 * Closing reverses both.
 */
using UnityEngine;

namespace TesArenaRemake.Foundation
{
    public sealed class ArenaGrayboxDoorInteraction : MonoBehaviour
    {
        public string Id = "";
        public string Source = "";
        public bool IsOpen;

        public void Toggle()
        {
            IsOpen = !IsOpen;
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>())
            {
                renderer.enabled = !IsOpen;
            }

            foreach (Collider collider in GetComponents<Collider>())
            {
                if (!collider.isTrigger)
                {
                    collider.enabled = !IsOpen;
                }
            }
        }
    }
}
