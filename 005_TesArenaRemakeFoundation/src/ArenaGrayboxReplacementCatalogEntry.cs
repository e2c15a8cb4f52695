/*
 * A serializable record that pairs an original filename with a replacement path and a kind.
 */
using System;
using UnityEngine;

namespace TesArenaRemake.Foundation
{
    [Serializable]
    public sealed class ArenaGrayboxReplacementCatalogEntry
    {
        public string Kind = "VoxelTexture";
        public string OriginalFilename = "";
        public string ReplacementPath = "";

        /// <summary>
        /// True only if all three fields are blank. A fresh entry is never blank, because Kind
        /// defaults to VoxelTexture.
        /// </summary>
        public bool IsEmpty => string.IsNullOrWhiteSpace(Kind)
            && string.IsNullOrWhiteSpace(OriginalFilename)
            && string.IsNullOrWhiteSpace(ReplacementPath);
    }
}
