/*
 * A Unity asset that maps texture identities to materials and source-record prefixes to fixture
 * sizes, and holds the shared water, chasm and mesh assets. Material lookups use two dictionaries
 * built lazily from the Materials array: one keyed by identity and transparency mode, and one by
 * identity alone, which holds a preferred variant. They are rebuilt when the Materials array
 * reference changes or after InvalidateRuntimeLookupCache, which OnEnable and OnValidate call.
 * Entries changed in place inside the same array are only picked up after an invalidation.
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
        /// <summary>
        /// Together with TextureIdentity, this forms the variant key, and each key may appear only
        /// once in Materials.
        /// </summary>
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
        /// Matched case-insensitively as a prefix of the source record id.
        /// </summary>
        public string SourceRecordPrefix = "";
        public string TextureIdentity = "";
    }

    [CreateAssetMenu(menuName = "TES Arena/Classic Presentation Asset Catalog V01")]
    public sealed class ArenaPresentationAssetCatalogV01 : ScriptableObject
    {
        public string CatalogId = "ARENA_CLASSIC_PRESENTATION_ASSET_CATALOG_V01";
        public ArenaPresentationMaterialEntryV01[] Materials = Array.Empty<ArenaPresentationMaterialEntryV01>();
        public ArenaPresentationFixtureEntryV01[] Fixtures = Array.Empty<ArenaPresentationFixtureEntryV01>();
        public Texture2D[] WaterFrames = Array.Empty<Texture2D>();
        public Material WaterMaterial;
        public Material DryChasmMaterial;
        public Mesh UvStableBoxMesh;
        public Mesh TwoSidedDoorPlaneMesh;
        /// <summary>
        /// Records which array the dictionaries were built from, so replacing the Materials array
        /// forces a rebuild.
        /// </summary>
        [NonSerialized] private ArenaPresentationMaterialEntryV01[] cachedMaterialArray;
        [NonSerialized] private Dictionary<string, ArenaPresentationMaterialEntryV01> preferredMaterialByIdentity;
        [NonSerialized] private Dictionary<ValueTuple<string, string>, ArenaPresentationMaterialEntryV01>
            materialByIdentityAndTransparency;

        public ArenaPresentationMaterialEntryV01 ResolveMaterial(string textureIdentity)
        {
            if (TryResolveMaterial(textureIdentity, out var material))
                return material;
            throw new InvalidOperationException("Presentation material '" + textureIdentity + "' is unresolved.");
        }

        public ArenaPresentationMaterialEntryV01 ResolveMaterial(
            string textureIdentity, string transparencyMode)
        {
            if (TryResolveMaterial(textureIdentity, transparencyMode, out var material))
                return material;
            throw new InvalidOperationException("Presentation material '" + textureIdentity
                + "' with transparency '" + transparencyMode + "' is unresolved.");
        }

        public bool TryResolveMaterial(string textureIdentity, out ArenaPresentationMaterialEntryV01 material)
        {
            EnsureMaterialLookup();
            // Identity-only lookups return the preferred variant chosen during the build, not a
            // specific transparency mode.
            return preferredMaterialByIdentity.TryGetValue(textureIdentity, out material);
        }

        public bool TryResolveMaterial(string textureIdentity, string transparencyMode,
            out ArenaPresentationMaterialEntryV01 material)
        {
            EnsureMaterialLookup();
            return materialByIdentityAndTransparency.TryGetValue(new ValueTuple<string, string>(
                textureIdentity, transparencyMode), out material);
        }

        public bool TryResolveFixture(string sourceRecordId, out ArenaPresentationFixtureEntryV01 fixture)
        {
            // The first match in array order wins, so a shorter prefix placed earlier shadows
            // longer ones. For example, "TREE" listed before "TREE2" also catches "TREE2_01", and
            // an empty prefix matches every id.
            foreach (var candidate in Fixtures)
                if (sourceRecordId.StartsWith(candidate.SourceRecordPrefix,
                    StringComparison.OrdinalIgnoreCase))
                {
                    fixture = candidate;
                    return true;
                }
            fixture = null;
            return false;
        }

        public void InvalidateRuntimeLookupCache()
        {
            cachedMaterialArray = null;
            preferredMaterialByIdentity = null;
            materialByIdentityAndTransparency = null;
        }

        private void OnEnable() => InvalidateRuntimeLookupCache();

        private void OnValidate() => InvalidateRuntimeLookupCache();

        private void EnsureMaterialLookup()
        {
            // This fast path applies only while the same array instance is still assigned and both
            // dictionaries exist.
            if (ReferenceEquals(cachedMaterialArray, Materials) && preferredMaterialByIdentity != null
                && materialByIdentityAndTransparency != null)
                return;
            var byIdentity = new Dictionary<string, ArenaPresentationMaterialEntryV01>(
                StringComparer.Ordinal);
            var byVariant = new Dictionary<ValueTuple<string, string>, ArenaPresentationMaterialEntryV01>();
            foreach (var entry in Materials)
            {
                // Null slots are skipped rather than rejected.
                if (entry == null)
                    continue;
                var key = new ValueTuple<string, string>(entry.TextureIdentity, entry.TransparencyMode);
                // Variants have distinct keys; an ambiguous duplicate must fail
                // loudly instead of depending on array order or inspector edits.
                if (!byVariant.TryAdd(key, entry))
                    throw new InvalidOperationException("DUPLICATE_PRESENTATION_MATERIAL_VARIANT:"
                        + entry.TextureIdentity + ":" + entry.TransparencyMode);
                // Keep the texture-keyed API deterministic: the index-0 cutout
                // variant wins, otherwise the first entry for a texture is kept.
                if (!byIdentity.ContainsKey(entry.TextureIdentity)
                    || string.Equals(entry.TransparencyMode, "INDEX_0_BINARY_CUTOUT",
                        StringComparison.Ordinal))
                    byIdentity[entry.TextureIdentity] = entry;
            }
            // These are assigned only after the loop completes, so a duplicate-variant throw never
            // installs a half-built lookup, and the next lookup rebuilds and throws again.
            cachedMaterialArray = Materials;
            preferredMaterialByIdentity = byIdentity;
            materialByIdentityAndTransparency = byVariant;
        }
    }
}
