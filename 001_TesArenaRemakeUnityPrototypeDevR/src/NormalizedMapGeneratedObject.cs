/*
 * Tags a generated scene object with a stable id, level id, integer source X and Y, category, and
 * whether collision is expected.
 */
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class NormalizedMapGeneratedObject : MonoBehaviour
    {
        public string StableId = "";
        public string LevelId = "";
        public int SourceX;
        public int SourceY;
        public string Category = "";
        public bool CollisionExpected;
    }
}
