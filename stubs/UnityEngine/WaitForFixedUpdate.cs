// Stand-in for the Unity engine (not Unity's code): UnityEngine.WaitForFixedUpdate. The stand-in's fixed step is at the start
// of each StandInPlayerLoop.Tick, before Update.
namespace UnityEngine
{
    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }
}
