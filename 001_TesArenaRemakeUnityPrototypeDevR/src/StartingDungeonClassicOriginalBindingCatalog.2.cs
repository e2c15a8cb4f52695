/*
 * Maps map-element reference ids and source texture identities to imported texture and material
 * bindings for the starting dungeon. The catalog asset stores the serialized entries. On first
 * lookup it builds three lazy indexes from them: references by exact id, textures by
 * case-insensitive identity, and a set of texture identities that resolve to conflicting
 * presentations. Conflicting source data or duplicate reference ids throw while the index is
 * built, so any lookup can raise that error. The caches are dropped on enable and on RebuildIndex,
 * and the next lookup rebuilds them.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// One imported texture binding. It records the source image identity, the derived asset hashes
    /// and paths, and the Unity texture and material it resolved to.
    /// </summary>
    [Serializable]
    public sealed class StartingDungeonClassicOriginalBindingEntry
    {
        public string BindingId = string.Empty;
        public string DescriptorCategory = string.Empty;
        public string[] StableReferenceIds = Array.Empty<string>();
        public string OriginalTextureIdentifier = string.Empty;
        public string OriginalFilename = string.Empty;
        public int FrameIndex;
        public string SourceManifestId = string.Empty;
        public string SourceSha256 = string.Empty;
        public string DerivedPngSha256 = string.Empty;
        public string PaletteIdentity = string.Empty;
        public int ExpectedWidth;
        public int ExpectedHeight;
        public string AlphaTreatment = string.Empty;
        public string WrapMode = string.Empty;
        public string TextureAssetPath = string.Empty;
        public string TextureGuid = string.Empty;
        public string MaterialAssetPath = string.Empty;
        public string MaterialGuid = string.Empty;
        public string BindingDisposition = string.Empty;
        public Texture2D Texture;
        public Material Material;
    }

    public sealed class StartingDungeonClassicOriginalBindingCatalog : ScriptableObject
    {
        public const string RequiredProfile = "CLASSIC_ORIGINAL";
        public const string RequiredMapId = "ARENA-MAP-STARTING-DUNGEON-0001";

        public string Profile = RequiredProfile;
        public string MapId = RequiredMapId;
        public string MatrixSha256 = string.Empty;
        public StartingDungeonClassicOriginalBindingEntry[] Bindings = Array.Empty<StartingDungeonClassicOriginalBindingEntry>();

        /// <summary>
        /// Null until the first lookup. EnsureIndex treats a null value here as meaning all three
        /// caches need building.
        /// </summary>
        private Dictionary<string, StartingDungeonClassicOriginalBindingEntry> byReference;
        private Dictionary<string, StartingDungeonClassicOriginalBindingEntry> byTextureIdentity;
        private HashSet<string> ambiguousTextureIdentities;

        /// <summary>
        /// Matches exactly and case-sensitively against any entry's BindingId or
        /// StableReferenceIds. A null id throws from the dictionary lookup.
        /// </summary>
        public bool TryResolve(string stableReferenceId, out StartingDungeonClassicOriginalBindingEntry entry)
        {
            EnsureIndex();
            return byReference.TryGetValue(stableReferenceId, out entry);
        }

        /// <summary>
        /// An identity marked ambiguous fails the lookup even though the index still holds the
        /// first entry seen for it.
        /// </summary>
        public bool TryResolveTextureIdentity(string textureIdentity, out StartingDungeonClassicOriginalBindingEntry entry)
        {
            EnsureIndex();
            if (ambiguousTextureIdentities.Contains(textureIdentity))
            {
                entry = null;
                return false;
            }
            return byTextureIdentity.TryGetValue(textureIdentity, out entry);
        }

        /// <summary>
        /// Throws both when the id is unknown and when its entry has no material assigned.
        /// </summary>
        public Material ResolveRequired(string stableReferenceId)
        {
            if (!TryResolve(stableReferenceId, out var entry) || entry.Material is null)
                throw new InvalidOperationException($"CLASSIC_ORIGINAL binding is missing for '{stableReferenceId}'.");
            return entry.Material;
        }

        /// <summary>
        /// Call this after editing Bindings at runtime, because the cached indexes do not track
        /// changes to the array.
        /// </summary>
        public void RebuildIndex()
        {
            byReference = null;
            byTextureIdentity = null;
            ambiguousTextureIdentities = null;
            EnsureIndex();
        }

        /// <summary>
        /// Drops caches built from earlier serialized data so the next lookup indexes the entries
        /// as currently loaded.
        /// </summary>
        private void OnEnable()
        {
            byReference = null;
            byTextureIdentity = null;
            ambiguousTextureIdentities = null;
        }

        /// <summary>
        /// The indexes are built into locals and published only at the end. If a duplicate throws
        /// partway, the fields stay null and the next lookup tries the whole build again.
        /// </summary>
        private void EnsureIndex()
        {
            if (byReference != null) return;
            var references = new Dictionary<string, StartingDungeonClassicOriginalBindingEntry>(StringComparer.Ordinal);
            var textures = new Dictionary<string, StartingDungeonClassicOriginalBindingEntry>(
                StringComparer.OrdinalIgnoreCase);
            var ambiguous = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in Bindings)
            {
                // An entry's BindingId and its StableReferenceIds share one namespace, so an id
                // may name the same entry twice but can never name two different entries.
                AddUnique(references, entry.BindingId, entry);
                foreach (var id in entry.StableReferenceIds) AddUnique(references, id, entry);
                AddTextureUnique(textures, ambiguous, entry.OriginalTextureIdentifier, entry);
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
            // Blank keys are skipped instead of indexed.
            if (string.IsNullOrWhiteSpace(key)) return;
            // Only a different entry conflicts. For example, an entry listing its own BindingId
            // again in StableReferenceIds is accepted.
            if (index.TryGetValue(key, out var existing) && existing != entry)
                throw new InvalidOperationException($"Duplicate CLASSIC_ORIGINAL binding reference '{key}'.");
            index[key] = entry;
        }

        /// <summary>
        /// Two entries may share a source texture identity only if they describe the same source
        /// frame. They may disagree on derived output, but then the identity is marked ambiguous
        /// instead of resolved.
        /// </summary>
        private static void AddTextureUnique(
            Dictionary<string, StartingDungeonClassicOriginalBindingEntry> index,
            HashSet<string> ambiguousTextureIdentities,
            string textureIdentity,
            StartingDungeonClassicOriginalBindingEntry entry)
        {
            if (string.IsNullOrWhiteSpace(textureIdentity)) return;
            if (index.TryGetValue(textureIdentity, out var existing))
            {
                // Filename, frame, manifest, source hash, palette and dimensions must all agree.
                // For example, the same identifier with frame 0 and frame 1 throws.
                if (!string.Equals(
                        existing.OriginalFilename, entry.OriginalFilename, StringComparison.OrdinalIgnoreCase) ||
                    existing.FrameIndex != entry.FrameIndex ||
                    !string.Equals(existing.SourceManifestId, entry.SourceManifestId, StringComparison.Ordinal) ||
                    !string.Equals(existing.SourceSha256, entry.SourceSha256, StringComparison.Ordinal) ||
                    !string.Equals(existing.PaletteIdentity, entry.PaletteIdentity, StringComparison.OrdinalIgnoreCase) ||
                    existing.ExpectedWidth != entry.ExpectedWidth ||
                    existing.ExpectedHeight != entry.ExpectedHeight)
                {
                    throw new InvalidOperationException(
                        $"Ambiguous CLASSIC_ORIGINAL source texture authority '{textureIdentity}'.");
                }
                // Same source but a different material, texture, derived hash, alpha treatment or
                // wrap mode: the first entry stays indexed and lookups by this identity fail.
                if (existing.Material != entry.Material || existing.Texture != entry.Texture ||
                    !string.Equals(existing.DerivedPngSha256, entry.DerivedPngSha256, StringComparison.Ordinal) ||
                    !string.Equals(existing.AlphaTreatment, entry.AlphaTreatment, StringComparison.Ordinal) ||
                    !string.Equals(existing.WrapMode, entry.WrapMode, StringComparison.Ordinal))
                {
                    ambiguousTextureIdentities.Add(textureIdentity);
                }
                return;
            }
            index[textureIdentity] = entry;
        }
    }
}
