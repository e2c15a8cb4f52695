// Stand-in for the Unity engine (not Unity's code): UnityEngine.UI.Graphic (draws nothing).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
    }
}
