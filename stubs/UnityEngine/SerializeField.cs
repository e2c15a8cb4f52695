// Stand-in for the Unity engine (not Unity's code): UnityEngine.SerializeField. Instantiate copies fields marked with it.
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }
}
