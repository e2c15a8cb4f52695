// Stand-in for the Unity engine (not Unity's code): UnityEngine.DefaultExecutionOrder. StandInPlayerLoop calls the messages
// of lower orders first.
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order)
        {
            this.order = order;
        }

        public int order { get; private set; }
    }
}
