// Stand-in for the Unity engine (not Unity's code): UnityEngine.EventSystems.RaycastResult.
namespace UnityEngine.EventSystems
{
    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }

        public float distance;
    }
}
