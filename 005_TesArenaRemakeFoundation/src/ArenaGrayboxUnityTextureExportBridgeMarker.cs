/*
 * Records what the texture export bridge delivered, as serialized fields on a component. These
 * cover the manifest's filename, path hash and schema; counts of required, matched, exported,
 * dependency-only and missing records; asset and PNG counts for each image group; flags for which
 * sources were used; and text lists of the chosen PNGs. It holds no logic. Counts start at zero,
 * flags start false, and lists start empty.
 */
using UnityEngine;

namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// Unity-local source-side marker for the OpenCode-owned Unity texture export
    /// bridge. It records only dependency-only source metadata, target filenames,
    /// PNG paths, counts, and the separate replacement/compatibility catalog
    /// decisions. It never reads START.MIF/TEXTURE.GAM/PALETTE.DAT as source.
    /// </summary>
    public sealed class ArenaGrayboxUnityTextureExportBridgeMarker : MonoBehaviour
    {
        public string Scheme = ArenaRuntimeActivationOwnershipPolicy.TextureExportBridgeScheme;
        public string Status = "";
        public string ManifestFilename = "";
        public string ManifestPathSha256 = "";
        public string ManifestSchema = "";
        /// <summary>
        /// Required, matched and missing counts sit together so a reader can compare what was asked
        /// for with what the manifest supplied; nothing here keeps them consistent.
        /// </summary>
        public int RequiredFilenameCount;
        public int MatchedRequiredRecordCount;
        public int ExportedRecordCount;
        public int DependencyOnlyRecordCount;
        public int MissingRequiredFilenameCount;
        /// <summary>
        /// Each group pairs an asset count with a PNG count, so frames per asset can be read as
        /// PNGs divided by assets: for example, 2 assets and 8 PNGs give 4 frames each.
        /// </summary>
        public int SetAssetCount;
        public int SetFramePngCount;
        public int VoxelImageAssetCount;
        public int VoxelImagePngCount;
        public int FlatImageAssetCount;
        public int FlatImagePngCount;
        public int EnemySpriteRecordCount;
        public int EnemySpriteFramePngCount;
        public int ReplacementCandidateCount;
        public int ExpectedUnsupportedMissingCount;
        public int AcceptedReplacementCatalogEntryCount;
        public bool SourceMifDependencyOnly;
        public bool SourceInfDependencyOnly;
        public bool UsesUnityReadyPngBridge;
        public bool RawVaultTouched;
        public bool UsesReplacementCatalogProfileForMultiFrameAssets;
        /// <summary>
        /// Each of these fields holds a list as one text value, starting empty rather than null.
        /// </summary>
        public string DependencyOnlyFilenames = "";
        public string MissingRequiredFilenames = "";
        public string SelectedSetFramePngs = "";
        public string SelectedVoxelImagePngs = "";
        public string SelectedFlatImagePngs = "";
        public string SelectedEnemySpritePngs = "";
        public string DataBoundary = "Unity-local source-side Bridge metadata only; stores dependency-only target filenames, .MIF/.INF metadata dependency flags, source-owned PNG paths, counts, replacement/compatibility requirements, and activation policy but no Arena asset bytes, raw .MIF/.INF bytes, source-owned bridge input, source-owned receipt, .GAM/.DAT decode, texture pixels, palette RGB, generated input logs, screenshots, or Unity assets";
    }
}
