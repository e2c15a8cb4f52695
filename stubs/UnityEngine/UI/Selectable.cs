// Stand-in for the Unity engine (not Unity's code): UnityEngine.UI.Selectable, state only.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
    }
}
