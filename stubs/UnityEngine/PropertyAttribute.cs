// Stand-in for the Unity engine (not Unity's code): UnityEngine.PropertyAttribute, base of inspector attributes (no effect here).
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
    public abstract class PropertyAttribute : Attribute
    {
    }
}
