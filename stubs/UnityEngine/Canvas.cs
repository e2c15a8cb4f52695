// Stand-in for the Unity engine (not Unity's code): UnityEngine.Canvas (draws nothing).
namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
    }
}
