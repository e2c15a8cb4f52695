// Stand-in for the Unity engine (not Unity's code): UnityEngine.YieldInstruction, base of the objects a coroutine may yield.
namespace UnityEngine
{
    public class YieldInstruction
    {
    }
}
