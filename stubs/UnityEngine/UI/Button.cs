// Stand-in for the Unity engine (not Unity's code): UnityEngine.UI.Button (nothing clicks it).
namespace UnityEngine.UI
{
    public class Button : Selectable
    {
    }
}
