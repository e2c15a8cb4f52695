using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;

namespace TesArenaRemake.Foundation.GameStart
{
    /// <summary>
    /// Exact visual content of the active map and the classic UI. Without the direct source, the
    /// population folders are read from the hydrated asset store; with it, UI frames come from the
    /// on-demand cache through the direct content requests, grouped per source as
    /// "UI_SOURCE/NAME" (plain choice of group name).
    /// </summary>
    public static class ArenaExactVisualContentProviderV01
    {
        public static ArenaRuntimeMapProductV01 RequireActiveMapProduct()
        {
            return ArenaHydratedMapAssetsV01.ActiveMapProduct
                ?? throw new InvalidOperationException("EXACT_VISUAL_ACTIVE_MAP_PRODUCT_REQUIRED");
        }

        /// <summary>Checks that the hydrated population folder exists.</summary>
        public static void RequirePopulationFolder(string relativeFolder)
        {
            string path = ArenaRuntimeContentRootV01.ResolveHydratedAsset(relativeFolder);
            if (!Directory.Exists(path)) throw new DirectoryNotFoundException("EXACT_POPULATION_FOLDER_MISSING:" + relativeFolder);
        }

        /// <summary>The asset keys (Assets-relative, '/'-separated) of the files in the folder, in ordinal order.</summary>
        public static IReadOnlyList<string> RequirePopulationFolderAssetKeys(string relativeFolder)
        {
            RequirePopulationFolder(relativeFolder);
            string path = ArenaRuntimeContentRootV01.ResolveHydratedAsset(relativeFolder);
            return Directory.GetFiles(path)
                .Select(file => relativeFolder.TrimEnd('/') + "/" + Path.GetFileName(file))
                .OrderBy(key => key, StringComparer.Ordinal)
                .ToArray();
        }

        /// <summary>Requires the game-start authority group to be materialized in the on-demand cache.</summary>
        public static void RequireGameStartAuthority()
        {
            ArenaDirectContentRequestV01.RequireExactGroupAssetKeys("GAME_START/AUTHORITY");
        }

        public static IReadOnlyList<string> RequireUiSourceFrames(string sourceName)
        {
            if (string.IsNullOrWhiteSpace(sourceName)) throw new ArgumentException("Source name is required.", nameof(sourceName));
            return ArenaDirectContentRequestV01.RequireExactGroupAssetKeys("UI_SOURCE/" + sourceName.ToUpperInvariant());
        }

        /// <summary>The frames firstIndex .. firstIndex + extraFrames of a UI source, as requested assets.</summary>
        public static IReadOnlyList<ArenaDirectContentArtifactV01> RequireUiSourceFrameWindow(string sourceName, int firstIndex, int extraFrames)
        {
            if (firstIndex < 0) throw new ArgumentOutOfRangeException(nameof(firstIndex));
            if (extraFrames < 0) throw new ArgumentOutOfRangeException(nameof(extraFrames));
            var keys = RequireUiSourceFrames(sourceName);
            if (firstIndex + extraFrames >= keys.Count) throw new ArgumentOutOfRangeException(nameof(firstIndex));
            return keys.Skip(firstIndex).Take(extraFrames + 1).Select(ArenaDirectContentRequestV01.RequireAsset).ToArray();
        }
    }
}
