// Stand-in for the Unity engine (not Unity's code): UnityEngine.CustomYieldInstruction. A coroutine yielding it waits,
// a frame at a time, while keepWaiting is true.
using System.Collections;

namespace UnityEngine
{
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current
        {
            get { return null; }
        }

        public bool MoveNext()
        {
            return keepWaiting;
        }

        public virtual void Reset()
        {
        }
    }
}
