using System;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed partial class NormalizedMapUnityGenerator : MonoBehaviour
    {
        /// <summary>
        /// The wilderness composition is the only map family whose water comes from the source
        /// wilderness terrain rather than from WET floor descriptors.
        /// </summary>
        public static bool UsesSourceWildernessWater(string mapFamily)
            => string.Equals(mapFamily, "WILDERNESS_COMPOSITION_BASE", StringComparison.Ordinal);
    }
}
