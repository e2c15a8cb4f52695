// Stand-in for the Unity engine (not Unity's code): UnityEngine.EventSystems.UIBehaviour, base of the UI components.
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }
}
