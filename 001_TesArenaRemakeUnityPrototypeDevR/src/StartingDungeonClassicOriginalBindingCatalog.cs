/*
 * Asset that maps stable reference ids and source texture identities to binding entries, each
 * carrying a material and texture. The first lookup builds two indexes from Bindings. References
 * are keyed case-sensitively by each BindingId and StableReferenceId. Textures are keyed
 * case-insensitively by OriginalTextureIdentifier. OnEnable drops the indexes and RebuildIndex
 * rebuilds them at once, so later edits to Bindings are seen only after one of those runs.
 * Conflicting keys throw while the index is built, and the exception surfaces from whichever
 * lookup triggered it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class StartingDungeonClassicOriginalBindingCatalog : ScriptableObject
    {
        /// <summary>
        /// Default values for Profile and MapId. The lookups in this class never compare against
        /// them.
        /// </summary>
        public const string RequiredProfile = "CLASSIC_ORIGINAL";
        public const string RequiredMapId = "ARENA-MAP-STARTING-DUNGEON-0001";

        public string Profile = RequiredProfile;
        public string MapId = RequiredMapId;
        public string MatrixSha256 = "";
        public StartingDungeonClassicOriginalBindingEntry[] Bindings = Array.Empty<StartingDungeonClassicOriginalBindingEntry>();

        /// <summary>
        /// Null means the indexes are not built; only byReference is tested, so all three fields
        /// are assigned together.
        /// </summary>
        private Dictionary<string, StartingDungeonClassicOriginalBindingEntry> byReference;
        private Dictionary<string, StartingDungeonClassicOriginalBindingEntry> byTextureIdentity;
        /// <summary>
        /// Texture identities claimed by entries that agree on the source but differ in their
        /// derived output. Lookups for these fail instead of picking one.
        /// </summary>
        private HashSet<string> ambiguousTextureIdentities;

        public bool TryResolve(string stableReferenceId, out StartingDungeonClassicOriginalBindingEntry entry)
        {
            EnsureIndex();
            // An unknown id returns false with a null entry; a null id throws from the dictionary.
            return byReference.TryGetValue(stableReferenceId, out entry);
        }

        public bool TryResolveTextureIdentity(string textureIdentity, out StartingDungeonClassicOriginalBindingEntry entry)
        {
            EnsureIndex();
            // Checked first, because an ambiguous identity still keeps its first entry in
            // byTextureIdentity.
            if (ambiguousTextureIdentities.Contains(textureIdentity))
            {
                entry = null;
                return false;
            }

            return byTextureIdentity.TryGetValue(textureIdentity, out entry);
        }

        public Material ResolveRequired(string stableReferenceId)
        {
            // Fails both when the id is unknown and when its entry has no material assigned.
            if (!TryResolve(stableReferenceId, out StartingDungeonClassicOriginalBindingEntry entry) || entry.Material is null)
            {
                throw new InvalidOperationException("CLASSIC_ORIGINAL binding is missing for '" + stableReferenceId + "'.");
            }

            return entry.Material;
        }

        public void RebuildIndex()
        {
            // Clearing all three fields makes EnsureIndex skip its early return and rebuild.
            byReference = null;
            byTextureIdentity = null;
            ambiguousTextureIdentities = null;
            EnsureIndex();
        }

        /// <summary>
        /// Unity calls this when the asset loads or scripts reload. Clearing here makes the next
        /// lookup index the current Bindings.
        /// </summary>
        private void OnEnable()
        {
            byReference = null;
            byTextureIdentity = null;
            ambiguousTextureIdentities = null;
        }

        private void EnsureIndex()
        {
            if (byReference is not null)
            {
                return;
            }

            // Reference ids must match exactly, while texture identities ignore case: "Wall.IMG"
            // and "wall.img" land in one slot.
            var references = new Dictionary<string, StartingDungeonClassicOriginalBindingEntry>(StringComparer.Ordinal);
            var textures = new Dictionary<string, StartingDungeonClassicOriginalBindingEntry>(StringComparer.OrdinalIgnoreCase);
            var ambiguous = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The indexes are built in locals and published only at the end. If an exception
            // occurs midway, the fields stay null and the next lookup retries the whole build.
            foreach (StartingDungeonClassicOriginalBindingEntry binding in Bindings)
            {
                // A binding's own id and its stable reference ids share one key space.
                AddUnique(references, binding.BindingId, binding);
                foreach (string stableReferenceId in binding.StableReferenceIds)
                {
                    AddUnique(references, stableReferenceId, binding);
                }

                AddTextureUnique(textures, ambiguous, binding.OriginalTextureIdentifier, binding);
            }

            byReference = references;
            byTextureIdentity = textures;
            ambiguousTextureIdentities = ambiguous;
        }

        private static void AddUnique(
            Dictionary<string, StartingDungeonClassicOriginalBindingEntry> index,
            string key,
            StartingDungeonClassicOriginalBindingEntry entry)
        {
            // Blank keys are skipped, so an entry cannot be found under an empty or whitespace
            // key.
            if (string.IsNullOrWhiteSpace(key))
            {
                return;
            }

            // The same entry may repeat a key. Two distinct entries, even with identical contents,
            // may not share one.
            if (index.TryGetValue(key, out StartingDungeonClassicOriginalBindingEntry existing) && !ReferenceEquals(existing, entry))
            {
                throw new InvalidOperationException("Duplicate CLASSIC_ORIGINAL binding reference '" + key + "'.");
            }

            index[key] = entry;
        }

        private static void AddTextureUnique(
            Dictionary<string, StartingDungeonClassicOriginalBindingEntry> index,
            HashSet<string> ambiguousTextureIdentities,
            string textureIdentity,
            StartingDungeonClassicOriginalBindingEntry entry)
        {
            if (string.IsNullOrWhiteSpace(textureIdentity))
            {
                return;
            }

            // A repeated identity keeps the first entry indexed. It is accepted only if both
            // entries describe the same source frame.
            if (index.TryGetValue(textureIdentity, out StartingDungeonClassicOriginalBindingEntry existing))
            {
                // Filename and palette compare without case, while manifest id and source hash
                // compare exactly. Any mismatch means two different sources claim one identity, so
                // the build throws.
                if (!string.Equals(existing.OriginalFilename, entry.OriginalFilename, StringComparison.OrdinalIgnoreCase)
                    || existing.FrameIndex != entry.FrameIndex
                    || !string.Equals(existing.SourceManifestId, entry.SourceManifestId, StringComparison.Ordinal)
                    || !string.Equals(existing.SourceSha256, entry.SourceSha256, StringComparison.Ordinal)
                    || !string.Equals(existing.PaletteIdentity, entry.PaletteIdentity, StringComparison.OrdinalIgnoreCase)
                    || existing.ExpectedWidth != entry.ExpectedWidth
                    || existing.ExpectedHeight != entry.ExpectedHeight)
                {
                    throw new InvalidOperationException("Ambiguous CLASSIC_ORIGINAL source texture authority '" + textureIdentity + "'.");
                }

                // Same source but a different material, texture, derived hash, alpha treatment or
                // wrap mode marks the identity ambiguous instead of throwing. For example, two
                // entries for one frame with different materials make TryResolveTextureIdentity
                // return false for that identity.
                if (existing.Material != entry.Material
                    || existing.Texture != entry.Texture
                    || !string.Equals(existing.DerivedPngSha256, entry.DerivedPngSha256, StringComparison.Ordinal)
                    || !string.Equals(existing.AlphaTreatment, entry.AlphaTreatment, StringComparison.Ordinal)
                    || !string.Equals(existing.WrapMode, entry.WrapMode, StringComparison.Ordinal))
                {
                    ambiguousTextureIdentities.Add(textureIdentity);
                }

                return;
            }

            index.Add(textureIdentity, entry);
        }
    }
}
