/*
 * Maps texture identities to material entries and source record ids to fixture entries, and holds
 * shared water, lava, chasm and mesh references. Material lookups build two dictionaries lazily
 * from Materials: one keyed by identity plus transparency mode, and one with a preferred entry per
 * identity. The dictionaries are rebuilt when the Materials array reference changes or after
 * OnEnable or OnValidate clears them. Editing elements inside the same array therefore needs an
 * InvalidateRuntimeLookupCache call. Fixture lookups scan Fixtures in order with no cache.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    [Serializable]
    public sealed class ArenaPresentationMaterialEntryV01
    {
        public Texture2D Texture;
        public Material Material;
        public string TextureIdentity = "";
        public string SourceSha256 = "";
        public string DerivedPngSha256 = "";
        public string TransparencyMode = "OPAQUE";
    }

    [Serializable]
    public sealed class ArenaPresentationFixtureEntryV01
    {
        public int WidthPixels;
        public int HeightPixels;
        public int YOffsetArenaUnits;
        public bool SourceCollider;
        /// <summary>
        /// Matched as a case-insensitive prefix of the record id, so an empty prefix matches every
        /// record.
        /// </summary>
        public string SourceRecordPrefix = "";
        /// <summary>
        /// Empty means the fixture can serve as a fallback for any level.
        /// </summary>
        public string SourceLevelId = "";
        public string TextureIdentity = "";
    }

    [CreateAssetMenu(menuName = "TES Arena/Classic Presentation Asset Catalog V01")]
    public sealed class ArenaPresentationAssetCatalogV01 : ScriptableObject
    {
        public string CatalogId = "ARENA_CLASSIC_PRESENTATION_ASSET_CATALOG_V01";
        public ArenaPresentationMaterialEntryV01[] Materials = Array.Empty<ArenaPresentationMaterialEntryV01>();
        public ArenaPresentationFixtureEntryV01[] Fixtures = Array.Empty<ArenaPresentationFixtureEntryV01>();
        public Texture2D[] WaterFrames = Array.Empty<Texture2D>();
        public Texture2D[] LavaFrames = Array.Empty<Texture2D>();
        public Material WaterMaterial;
        public Material LavaMaterial;
        public Material DryChasmMaterial;
        public Mesh UvStableBoxMesh;
        public Mesh TwoSidedDoorPlaneMesh;

        /// <summary>
        /// Runtime caches; NonSerialized keeps them out of the saved asset.
        /// </summary>
        [NonSerialized] Dictionary<string, ArenaPresentationMaterialEntryV01> preferredMaterialByIdentity;
        [NonSerialized] Dictionary<(string Identity, string Transparency), ArenaPresentationMaterialEntryV01>
            materialByIdentityAndTransparency;
        /// <summary>
        /// The Materials array the caches were built from, compared by reference to detect
        /// reassignment.
        /// </summary>
        [NonSerialized] ArenaPresentationMaterialEntryV01[] cachedMaterialArray;

        /// <summary>
        /// Uses the preferred entry for the identity and throws when there is none.
        /// </summary>
        public ArenaPresentationMaterialEntryV01 ResolveMaterial(string textureIdentity)
        {
            if (TryResolveMaterial(textureIdentity, out var material)) return material;
            throw new InvalidOperationException("Presentation material '" + textureIdentity + "' is unresolved.");
        }

        public ArenaPresentationMaterialEntryV01 ResolveMaterial(
            string textureIdentity,
            string transparencyMode)
        {
            if (TryResolveMaterial(textureIdentity, transparencyMode, out var material)) return material;
            throw new InvalidOperationException(
                "Presentation material '" + textureIdentity + "' with transparency '" +
                transparencyMode + "' is unresolved.");
        }

        public bool TryResolveMaterial(string textureIdentity, out ArenaPresentationMaterialEntryV01 material)
        {
            EnsureMaterialLookup();
            // A null identity makes the dictionary throw ArgumentNullException.
            return preferredMaterialByIdentity.TryGetValue(textureIdentity, out material);
        }

        public bool TryResolveMaterial(
            string textureIdentity,
            string transparencyMode,
            out ArenaPresentationMaterialEntryV01 material)
        {
            EnsureMaterialLookup();
            return materialByIdentityAndTransparency.TryGetValue(
                (textureIdentity, transparencyMode), out material);
        }

        public bool TryResolveFixture(string sourceRecordId, out ArenaPresentationFixtureEntryV01 fixture)
        {
            return TryResolveFixture(sourceRecordId, null, out fixture);
        }

        /// <summary>
        /// Returns the first entry in array order whose prefix matches and whose level equals
        /// sourceLevelId; with a null or empty level, the first prefix match wins. Otherwise it
        /// falls back to the first prefix match with an empty level. For record "X12" at level
        /// "L2", given ["X","L1"] then ["X1",""], the first entry is skipped and the second is
        /// returned.
        /// </summary>
        public bool TryResolveFixture(
            string sourceRecordId,
            string sourceLevelId,
            out ArenaPresentationFixtureEntryV01 fixture)
        {
            ArenaPresentationFixtureEntryV01 prefixOnlyMatch = null;
            foreach (ArenaPresentationFixtureEntryV01 candidate in Fixtures)
            {
                if (!sourceRecordId.StartsWith(candidate.SourceRecordPrefix, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (string.IsNullOrEmpty(sourceLevelId) ||
                    string.Equals(candidate.SourceLevelId, sourceLevelId, StringComparison.Ordinal))
                {
                    fixture = candidate;
                    return true;
                }
                // Entries tied to another level are never used as a fallback, and only the first
                // level-agnostic match is kept.
                if (string.IsNullOrEmpty(candidate.SourceLevelId) && prefixOnlyMatch == null)
                    prefixOnlyMatch = candidate;
            }

            fixture = prefixOnlyMatch;
            return prefixOnlyMatch != null;
        }

        public void InvalidateRuntimeLookupCache()
        {
            cachedMaterialArray = null;
            preferredMaterialByIdentity = null;
            materialByIdentityAndTransparency = null;
        }

        /// <summary>
        /// Clearing the caches on enable and on inspector edits forces the next lookup to rebuild
        /// them from the current data.
        /// </summary>
        void OnEnable() => InvalidateRuntimeLookupCache();
        void OnValidate() => InvalidateRuntimeLookupCache();

        void EnsureMaterialLookup()
        {
            // Both dictionaries must exist and the array reference must be unchanged.
            if (ReferenceEquals(cachedMaterialArray, Materials) &&
                preferredMaterialByIdentity != null && materialByIdentityAndTransparency != null)
            {
                return;
            }

            var preferred = new Dictionary<string, ArenaPresentationMaterialEntryV01>(StringComparer.Ordinal);
            var variants = new Dictionary<(string Identity, string Transparency), ArenaPresentationMaterialEntryV01>();
            // Null entries are skipped. A repeated identity and transparency pair throws, and
            // because the caches are assigned only after the loop, a failed build leaves the
            // earlier state untouched.
            foreach (ArenaPresentationMaterialEntryV01 entry in Materials)
            {
                if (entry == null) continue;
                var key = (entry.TextureIdentity, entry.TransparencyMode);
                if (!variants.TryAdd(key, entry))
                {
                    throw new InvalidOperationException(
                        "DUPLICATE_PRESENTATION_MATERIAL_VARIANT:" + entry.TextureIdentity + ":" +
                        entry.TransparencyMode);
                }
                // The first entry for an identity becomes preferred, but an INDEX_0_BINARY_CUTOUT
                // variant replaces it. OPAQUE followed by a cutout for the same identity gives the
                // cutout, and the reverse order also gives the cutout.
                if (!preferred.ContainsKey(entry.TextureIdentity) ||
                    string.Equals(entry.TransparencyMode, "INDEX_0_BINARY_CUTOUT", StringComparison.Ordinal))
                {
                    preferred[entry.TextureIdentity] = entry;
                }
            }
            cachedMaterialArray = Materials;
            preferredMaterialByIdentity = preferred;
            materialByIdentityAndTransparency = variants;
        }
    }
}
