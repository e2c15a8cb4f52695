// Stand-in for the Unity engine (not Unity's code): UnityEngine.DisallowMultipleComponent. AddComponent honours it.
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class DisallowMultipleComponent : Attribute
    {
    }
}
