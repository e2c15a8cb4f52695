// Stand-in for the Unity engine (not Unity's code): UnityEngine.CreateAssetMenuAttribute, an editor menu entry (no effect here).
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string menuName { get; set; }

        public string fileName { get; set; }

        public int order { get; set; }
    }
}
