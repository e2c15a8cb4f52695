// Stand-in for the Unity engine (not Unity's code): UnityEngine.UnityException, thrown by engine calls used wrongly.
using System;

namespace UnityEngine
{
    public class UnityException : Exception
    {
        public UnityException(string message)
            : base(message)
        {
        }
    }
}
