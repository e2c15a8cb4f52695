/*
 * Validates a JSON catalog of map packages and, through a Unity component, resolves a catalog
 * file, registers its entries by map id and loads a map's package and manifest text. Each entry is
 * either direct, with hashes of its decoded package and manifest, or a materialization that
 * rebuilds a settlement-interior instance from template bytes that several entries may share. Load
 * resolves paths inside the owning root, checks the raw-byte hash, decodes, checks the content
 * hashes, and for materialized entries runs the materializer and cross-checks its ids against the
 * catalog. Catalog, HasMap, Load and ResolvedRoot all pass through RequireLegacyStoreAllowed
 * first, and it throws unconditionally. SerializeCatalog, ResetCatalogForTests and both Sha256
 * overloads do not call it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TesArenaRemake.Foundation.GameStart;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.WorldRuntime
{
    /// <summary>
    /// Describes how a catalog entry that shares stored template package bytes
    /// is materialized into the selected settlement-interior instance.
    /// </summary>
    [Serializable]
    public sealed class ArenaProductionMapPackageMaterializationV01
    {
        /// <summary>
        /// For a valid materialized entry this must be non-null, carry the materialization schema
        /// id, and have its target map and location ids equal the entry's own MapId and LocationId.
        /// </summary>
        public Foundation.GameStart.ArenaSettlementInteriorPackageMaterializationDescriptorV01 Descriptor { get; set; }
        /// <summary>
        /// IsValidEntry accepts only "SETTLEMENT_INTERIOR_INSTANCE_V01" here.
        /// </summary>
        public string Kind { get; set; } = "";
        /// <summary>
        /// Lowercase hex SHA-256 of the decoded template package text, after decompression. Load
        /// compares it with Sha256(packageJson) before materializing.
        /// </summary>
        public string StoredPackageContentSha256 { get; set; } = "";
        /// <summary>
        /// Lowercase hex SHA-256 of the template manifest text as read from disk.
        /// </summary>
        public string StoredManifestSha256 { get; set; } = "";
    }

    /// <summary>
    /// One map in the catalog. A direct entry sets PackageSha256 and ManifestSha256 and leaves
    /// Materialization null. A materialized entry does the reverse.
    /// </summary>
    [Serializable]
    public sealed class ArenaProductionMapPackageCatalogEntryV01
    {
        public ArenaProductionMapPackageMaterializationV01 Materialization { get; set; }
        public string MapId { get; set; } = "";
        public string LocationId { get; set; } = "";
        public string PackageRelativePath { get; set; } = "";
        public string ManifestRelativePath { get; set; } = "";
        /// <summary>
        /// Only "GZIP_UTF8" and "NONE_UTF8" pass validation. Load picks the decoder by an ordinal
        /// match on this value.
        /// </summary>
        public string Compression { get; set; } = "GZIP_UTF8";
        /// <summary>
        /// For direct entries this is the hash of the decoded package text. Materialized catalog
        /// entries must leave it empty, and ResolvedEntry fills it with the materialized package's
        /// hash.
        /// </summary>
        public string PackageSha256 { get; set; } = "";
        /// <summary>
        /// Hash of the raw file bytes as stored. It is optional for direct entries, where empty
        /// skips the byte check in Load, and required for materialized ones.
        /// </summary>
        public string StoredPackageSha256 { get; set; } = "";
        public string ManifestSha256 { get; set; } = "";
        /// <summary>
        /// Must be non-empty, and each id must begin with MapId plus ":". For MapId "m1", "m1:0"
        /// passes and "m10:0" fails.
        /// </summary>
        public string[] LevelIds { get; set; } = Array.Empty<string>();
        /// <summary>
        /// May be empty but not null. The same MapId prefix rule as LevelIds applies to each id.
        /// </summary>
        public string[] ArrivalAnchorIds { get; set; } = Array.Empty<string>();
    }

    [Serializable]
    public sealed class ArenaProductionMapPackageCatalogV01
    {
        public const string RequiredSchema = "ARENA_PRODUCTION_MAP_PACKAGE_CATALOG_V01";
        public string SchemaId { get; set; } = RequiredSchema;
        public string CompilerId { get; set; } = "ARENA_MAP_PACKAGE_COMPILER_V02";
        public string PresentationProfile { get; set; } = "CLASSIC_ORIGINAL";
        public ArenaProductionMapPackageCatalogEntryV01[] Entries { get; set; }
            = Array.Empty<ArenaProductionMapPackageCatalogEntryV01>();

        /// <summary>
        /// Checks run in a fixed order and the first failure throws an InvalidOperationException
        /// whose message is the failure code. Callers rely on a validated catalog having unique
        /// MapIds and consistent sharing of package and manifest paths.
        /// </summary>
        public void Validate()
        {
            if (!string.Equals(SchemaId, RequiredSchema, StringComparison.Ordinal)
                || !string.Equals(CompilerId, "ARENA_MAP_PACKAGE_COMPILER_V02", StringComparison.Ordinal)
                || !string.Equals(PresentationProfile, "CLASSIC_ORIGINAL", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("MAP_PACKAGE_CATALOG_IDENTITY_MISMATCH");
            }
            if (Entries == null || Entries.Length == 0)
            {
                throw new InvalidOperationException("MAP_PACKAGE_CATALOG_EMPTY");
            }
            if (Entries.Any(entry => !IsValidEntry(entry)))
            {
                throw new InvalidOperationException("MAP_PACKAGE_CATALOG_ENTRY_INVALID");
            }
            // Map ids are compared ordinally, so "M1" and "m1" count as distinct identities.
            if (Entries.Select(entry => entry.MapId)
                    .Distinct(StringComparer.Ordinal)
                    .Count() != Entries.Length)
            {
                throw new InvalidOperationException("MAP_PACKAGE_CATALOG_DUPLICATE_IDENTITY");
            }

            // A template package body is shared, immutable, and verified
            // independently by each materialized location. The catalog must not
            // let either shared bytes or the template-location manifest
            // masquerade as a direct map or cause consumers to mutate them.

            foreach (var packageGroup in Entries.GroupBy(entry => entry.PackageRelativePath, StringComparer.Ordinal))
            {
                var group = packageGroup.ToArray();
                if (group.Length == 1)
                {
                    continue;
                }
                if (group.Select(entry => entry.ManifestRelativePath).Distinct(StringComparer.Ordinal).Count() != 1
                    || !IsValidSharedMaterializationGroup(group))
                {
                    throw new InvalidOperationException("MAP_PACKAGE_CATALOG_INVALID_SHARED_PAYLOAD");
                }
            }

            // This is the mirror check: entries sharing a manifest must share one package path and
            // be a valid materialization group. Groups are never empty, so "<= 1" behaves like the
            // "== 1" test above.
            foreach (var manifestGroup in Entries.GroupBy(entry => entry.ManifestRelativePath, StringComparer.Ordinal))
            {
                var group = manifestGroup.ToArray();
                if (group.Length <= 1)
                {
                    continue;
                }
                if (group.Select(entry => entry.PackageRelativePath).Distinct(StringComparer.Ordinal).Count() != 1
                    || !IsValidSharedMaterializationGroup(group))
                {
                    throw new InvalidOperationException("MAP_PACKAGE_CATALOG_INVALID_SHARED_MANIFEST");
                }
            }
        }

        /// <summary>
        /// Per-entry shape check used by Validate. It accepts either the direct shape or the
        /// materialized shape described on the entry fields.
        /// </summary>
        private static bool IsValidEntry(ArenaProductionMapPackageCatalogEntryV01 entry)
        {
            if (entry == null || string.IsNullOrWhiteSpace(entry.MapId)
                || string.IsNullOrWhiteSpace(entry.LocationId)
                || (entry.StoredPackageSha256.Length > 0 && !IsSha256(entry.StoredPackageSha256))
                || !IsSafeRelativePath(entry.PackageRelativePath)
                || !IsSafeRelativePath(entry.ManifestRelativePath))
            {
                return false;
            }
            // Compared with ==, so the match is ordinal and case-sensitive; "gzip_utf8" is
            // rejected.
            if (entry.Compression != "GZIP_UTF8" && entry.Compression != "NONE_UTF8")
            {
                return false;
            }
            if (entry.LevelIds == null || entry.LevelIds.Length == 0
                || entry.LevelIds.Any(value => string.IsNullOrWhiteSpace(value)
                    || !value.StartsWith(entry.MapId + ":", StringComparison.Ordinal)))
            {
                return false;
            }
            if (entry.ArrivalAnchorIds == null
                || entry.ArrivalAnchorIds.Any(value => string.IsNullOrWhiteSpace(value)
                    || !value.StartsWith(entry.MapId + ":", StringComparison.Ordinal)))
            {
                return false;
            }

            // Direct entry: both content hashes must be well-formed lowercase hex.
            if (entry.Materialization == null)
            {
                return IsSha256(entry.PackageSha256) && IsSha256(entry.ManifestSha256);
            }

            var materialization = entry.Materialization;
            var descriptor = materialization.Descriptor;
            // Materialized entry: the direct hashes must be empty, and the raw-byte hash and both
            // template hashes must be present. The descriptor's target arrival anchor must be one
            // of this entry's ArrivalAnchorIds.
            return entry.PackageSha256.Length == 0 && entry.ManifestSha256.Length == 0
                && IsSha256(entry.StoredPackageSha256)
                && materialization.Kind == "SETTLEMENT_INTERIOR_INSTANCE_V01"
                && IsSha256(materialization.StoredPackageContentSha256)
                && IsSha256(materialization.StoredManifestSha256)
                && descriptor != null
                && descriptor.Schema == "ARENA_SETTLEMENT_INTERIOR_PACKAGE_MATERIALIZATION_V01"
                && !string.IsNullOrWhiteSpace(descriptor.TemplateMapId)
                && !string.IsNullOrWhiteSpace(descriptor.TemplateLocationId)
                && !string.IsNullOrWhiteSpace(descriptor.TemplateParentMapId)
                && !string.IsNullOrWhiteSpace(descriptor.TemplateParentLocationId)
                && !string.IsNullOrWhiteSpace(descriptor.SourceMifName)
                && IsSha256(descriptor.SourceMifSha256)
                && IsExactPrimarySourceId(
                    descriptor.SourcePrimaryRecordId,
                    descriptor.SourceMifName)
                && descriptor.StartingLevelIndex >= 0
                && descriptor.TargetMapId == entry.MapId
                && descriptor.TargetLocationId == entry.LocationId
                && entry.ArrivalAnchorIds.Contains(
                    descriptor.TargetEntryArrivalAnchorId,
                    StringComparer.Ordinal);
        }

        /// <summary>
        /// Requires at least two entries, all materialized, whose compression, stored hashes and
        /// template and source descriptor fields equal the first entry's. Target map, location and
        /// anchor are not compared, so each entry can still target its own instance.
        /// </summary>
        private static bool IsValidSharedMaterializationGroup(
            IReadOnlyList<ArenaProductionMapPackageCatalogEntryV01> entries)
        {
            if (entries.Count < 2
                || entries.Any(entry => entry.Materialization == null))
            {
                return false;
            }
            var first = entries[0];
            var firstMaterialization = first.Materialization;
            var firstDescriptor = firstMaterialization.Descriptor;
            return entries.All(entry =>
                entry.Compression == first.Compression
                && entry.StoredPackageSha256 == first.StoredPackageSha256
                && entry.Materialization.StoredPackageContentSha256
                    == firstMaterialization.StoredPackageContentSha256
                && entry.Materialization.StoredManifestSha256
                    == firstMaterialization.StoredManifestSha256
                && entry.Materialization.Descriptor.TemplateMapId
                    == firstDescriptor.TemplateMapId
                && entry.Materialization.Descriptor.TemplateLocationId
                    == firstDescriptor.TemplateLocationId
                && entry.Materialization.Descriptor.TemplateParentMapId
                    == firstDescriptor.TemplateParentMapId
                && entry.Materialization.Descriptor.TemplateParentLocationId
                    == firstDescriptor.TemplateParentLocationId
                && entry.Materialization.Descriptor.SourceMifName
                    == firstDescriptor.SourceMifName
                && entry.Materialization.Descriptor.SourceMifSha256
                    == firstDescriptor.SourceMifSha256
                && entry.Materialization.Descriptor.SourcePrimaryRecordId
                    == firstDescriptor.SourcePrimaryRecordId
                && entry.Materialization.Descriptor.StartingLevelIndex
                    == firstDescriptor.StartingLevelIndex);
        }

        /// <summary>
        /// Accepts either the GLOBAL.BSA-qualified form or the bare form, ignoring case. With
        /// sourceMifName "X.MIF", both "arena_original/global.bsa#x.mif" and "ARENA_ORIGINAL/X.MIF"
        /// match.
        /// </summary>
        private static bool IsExactPrimarySourceId(
            string value,
            string sourceMifName)
        {
            return string.Equals(
                    value,
                    "ARENA_ORIGINAL/GLOBAL.BSA#" + sourceMifName,
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    value,
                    "ARENA_ORIGINAL/" + sourceMifName,
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Exactly 64 characters, lowercase hex digits only. This is the format the Sha256 helpers
        /// produce, so uppercase digests are rejected.
        /// </summary>
        private static bool IsSha256(string value)
        {
            return value.Length == 64 && value.All(character =>
                (character >= '0' && character <= '9')
                || (character >= 'a' && character <= 'f'));
        }

        /// <summary>
        /// Splits on both separator styles and rejects rooted paths and any empty, "." or ".."
        /// segment. "maps/a.gz" passes, while "maps//a.gz", "/maps/a.gz" and "../a.gz" fail.
        /// </summary>
        private static bool IsSafeRelativePath(string value)
        {
            return !string.IsNullOrWhiteSpace(value) && !Path.IsPathRooted(value)
                && !value.Split('/', '\\')
                    .Any(part => part == "" || part == "." || part == "..");
        }
    }

    /// <summary>
    /// Result of Load: the entry that describes the returned texts plus the package and manifest
    /// JSON. For materialized maps these are the materialized texts, not the template.
    /// </summary>
    public sealed class ArenaProductionMapPackagePayloadV01
    {
        public ArenaProductionMapPackageCatalogEntryV01 Entry { get; }
        public string PackageJson { get; }
        public string ManifestJson { get; }

        public ArenaProductionMapPackagePayloadV01(
            ArenaProductionMapPackageCatalogEntryV01 entry,
            string packageJson,
            string manifestJson)
        {
            Entry = entry ?? throw new ArgumentNullException(nameof(entry));
            PackageJson = packageJson ?? throw new ArgumentNullException(nameof(packageJson));
            ManifestJson = manifestJson ?? throw new ArgumentNullException(nameof(manifestJson));
        }
    }

    /// <summary>
    /// Legacy map-package store kept under its historical type name. Every
    /// public entry point is forbidden.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ArenaProductionMapPackageStoreV01 : MonoBehaviour
    {
        public const string RuntimeId = "ARENA_PRODUCTION_MAP_PACKAGE_STORE_V01";
        public const string DefaultRelativeRoot = "ArenaWorldAtlasV01";
        public const string CatalogFileName =
            "ARENA_PRODUCTION_MAP_PACKAGE_CATALOG_V01.json";

        /// <summary>
        /// Used below the streaming-assets content root only when RootOverride is blank.
        /// </summary>
        public string RelativeRoot = DefaultRelativeRoot;
        public string RootOverride = "";
        /// <summary>
        /// When assigned, its text is used instead of reading the catalog file under ResolvedRoot.
        /// </summary>
        public TextAsset CatalogOverride;
        /// <summary>
        /// Updated only after a Load succeeds, along with PackageReadCount. ResetCatalogForTests
        /// clears both.
        /// </summary>
        public string LastLoadedMapId = "";
        public int PackageReadCount;

        /// <summary>
        /// Set lazily by EnsureCatalog. Null means no catalog has been resolved yet.
        /// </summary>
        private ArenaProductionMapPackageCatalogV01 catalog;
        /// <summary>
        /// Registered entries from every catalog loaded so far, keyed ordinally by MapId.
        /// </summary>
        private readonly Dictionary<string, ArenaProductionMapPackageCatalogEntryV01> entries =
            new Dictionary<string, ArenaProductionMapPackageCatalogEntryV01>(StringComparer.Ordinal);
        /// <summary>
        /// Normalized root directory per MapId, so entries registered from different catalogs
        /// resolve their relative paths against their own store root.
        /// </summary>
        private readonly Dictionary<string, string> entryRoots =
            new Dictionary<string, string>(StringComparer.Ordinal);

        public string ResolvedRoot
        {
            get
            {
                RequireLegacyStoreAllowed();
                // A non-blank RootOverride replaces the streaming-assets path entirely rather than
                // being combined with RelativeRoot.
                return Path.GetFullPath(string.IsNullOrWhiteSpace(RootOverride)
                    ? Path.Combine(Foundation.GameStart.ArenaRuntimeContentRootV01.ResolveStreamingAssets(Application.streamingAssetsPath), RelativeRoot)
                    : RootOverride);
            }
        }

        public ArenaProductionMapPackageCatalogV01 Catalog
        {
            get
            {
                EnsureCatalog();
                return catalog;
            }
        }

        /// <summary>
        /// Outside direct-source mode this is a plain lookup. In that mode an unknown id first
        /// triggers EnsureDirectMap, which throws if the request does not register the map.
        /// </summary>
        public bool HasMap(string mapId)
        {
            EnsureCatalog();
            EnsureDirectMap(mapId);
            return entries.ContainsKey(mapId);
        }

        /// <summary>
        /// Order matters: registration, path containment, raw-byte hash, decoding, content hashes,
        /// then materialization. Each step throws with the map id attached, and no counters change
        /// unless every step succeeds.
        /// </summary>
        public ArenaProductionMapPackagePayloadV01 Load(string mapId)
        {
            EnsureCatalog();
            EnsureDirectMap(mapId);
            if (!entries.TryGetValue(mapId, out var entry))
            {
                throw new InvalidOperationException("MAP_PACKAGE_NOT_REGISTERED:" + mapId);
            }
            if (!entryRoots.TryGetValue(mapId, out var rootPath))
            {
                throw new InvalidOperationException("MAP_PACKAGE_ROOT_NOT_REGISTERED:" + mapId);
            }
            // Both paths must resolve inside the root the entry was registered with; otherwise
            // ResolveOwnedPath throws.
            var packagePath = ResolveOwnedPath(rootPath, entry.PackageRelativePath);
            var manifestPath = ResolveOwnedPath(rootPath, entry.ManifestRelativePath);
            var packageBytes = File.ReadAllBytes(packagePath);
            // The raw-byte hash is checked before decompression, so corrupted gzip data is
            // reported as a hash mismatch rather than as a decoding error.
            if (entry.StoredPackageSha256.Length != 0
                && !string.Equals(Sha256(packageBytes), entry.StoredPackageSha256, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "MAP_PACKAGE_STORE_STORED_HASH_MISMATCH:" + mapId);
            }
            var packageJson = entry.Compression switch
            {
                "GZIP_UTF8" => DecodeGzip(packageBytes),
                "NONE_UTF8" => Encoding.UTF8.GetString(packageBytes),
                _ => throw new InvalidOperationException("MAP_PACKAGE_COMPRESSION_UNSUPPORTED"),
            };
            // Manifests are always plain UTF-8 text on disk; Compression applies only to the
            // package file.
            var manifestJson = File.ReadAllText(manifestPath, Encoding.UTF8);
            string outputPackageJson;
            string outputManifestJson;
            ArenaProductionMapPackageCatalogEntryV01 outputEntry;
            if (entry.Materialization == null)
            {
                // Hashes are taken over the UTF-8 encoding of the decoded strings, so they match
                // the content hashes written in the catalog, not the compressed bytes.
                if (!string.Equals(Sha256(packageJson), entry.PackageSha256, StringComparison.Ordinal)
                    || !string.Equals(Sha256(manifestJson), entry.ManifestSha256, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("MAP_PACKAGE_STORE_HASH_MISMATCH:" + mapId);
                }
                outputPackageJson = packageJson;
                outputManifestJson = manifestJson;
                outputEntry = entry;
            }
            else
            {
                var stored = entry.Materialization;
                // The shared template text is verified against this entry's own recorded template
                // hashes before the materializer sees it.
                if (!string.Equals(Sha256(packageJson), stored.StoredPackageContentSha256, StringComparison.Ordinal)
                    || !string.Equals(Sha256(manifestJson), stored.StoredManifestSha256, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        "MAP_PACKAGE_STORE_TEMPLATE_HASH_MISMATCH:" + mapId);
                }
                Foundation.ArenaSettlementInteriorMaterializedPayloadV01 materialized;
                try
                {
                    materialized = Foundation.ArenaSettlementInteriorPackageMaterializerV01.Materialize(
                        packageJson,
                        manifestJson,
                        stored.Descriptor);
                }
                catch (Exception exception)
                {
                    // Any materializer exception is wrapped so the caller sees which map failed,
                    // with the original exception kept as the inner exception.
                    throw new InvalidOperationException(
                        "MAP_PACKAGE_MATERIALIZATION_FAILED:" + mapId,
                        exception);
                }
                // Level ids must match in catalog order. Anchor ids are compared after sorting the
                // catalog's copy ordinally, so the materializer's anchor list is expected in
                // sorted order.
                if (!materialized.LevelIds.SequenceEqual(entry.LevelIds, StringComparer.Ordinal)
                    || !materialized.ArrivalAnchorIds.SequenceEqual(
                        entry.ArrivalAnchorIds.OrderBy(value => value, StringComparer.Ordinal),
                        StringComparer.Ordinal))
                {
                    throw new InvalidOperationException(
                        "MAP_PACKAGE_MATERIALIZED_CATALOG_MISMATCH:" + mapId);
                }
                outputPackageJson = materialized.PackageJson;
                outputManifestJson = materialized.ManifestJson;
                // Returns a copy carrying the materialized content hashes, leaving the registered
                // catalog entry unchanged.
                outputEntry = ResolvedEntry(
                    entry,
                    materialized.PackageSha256,
                    materialized.ManifestSha256);
            }
            LastLoadedMapId = mapId;
            // Checked arithmetic makes an overflow throw OverflowException instead of wrapping to
            // a negative count.
            PackageReadCount = checked(PackageReadCount + 1);
            return new ArenaProductionMapPackagePayloadV01(outputEntry, outputPackageJson, outputManifestJson);
        }

        /// <summary>
        /// Clears all cached state so the next EnsureCatalog resolves the catalog again. It does
        /// not call the legacy guard.
        /// </summary>
        public void ResetCatalogForTests()
        {
            catalog = null;
            entries.Clear();
            entryRoots.Clear();
            LastLoadedMapId = "";
            PackageReadCount = 0;
        }

        /// <summary>
        /// Validate runs first, so an invalid catalog throws instead of being written. Property
        /// names come out in snake_case through JsonOptions.
        /// </summary>
        public static string SerializeCatalog(ArenaProductionMapPackageCatalogV01 value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }
            value.Validate();
            return JsonSerializer.Serialize(value, JsonOptions);
        }

        /// <summary>
        /// Resolution order: CatalogOverride, then the catalog file, then, only in direct-source
        /// mode, an empty default catalog. Any other case throws FileNotFoundException.
        /// </summary>
        private void EnsureCatalog()
        {
            RequireLegacyStoreAllowed();
            if (catalog != null)
            {
                return;
            }
            var catalogPath = Path.Combine(ResolvedRoot, CatalogFileName);
            if (CatalogOverride != null || File.Exists(catalogPath))
            {
                var text = CatalogOverride != null ? CatalogOverride.text : File.ReadAllText(catalogPath, Encoding.UTF8);
                // A JSON text of "null" deserializes to null and is turned into an explicit error
                // here.
                catalog = JsonSerializer.Deserialize<ArenaProductionMapPackageCatalogV01>(text, JsonOptions)
                    ?? throw new InvalidOperationException("MAP_PACKAGE_CATALOG_DESERIALIZED_NULL");
                // RegisterCatalog validates the catalog, so an invalid override or file throws
                // before any entry is registered.
                RegisterCatalog(ResolvedRoot, catalog);
            }
            else if (Foundation.GameStart.ArenaDirectSourceRuntimeV01.Active)
            {
                // This default catalog has no entries and is not registered. Maps are then added
                // one at a time by EnsureDirectMap.
                catalog = new ArenaProductionMapPackageCatalogV01();
            }
            else
            {
                throw new FileNotFoundException("MAP_PACKAGE_CATALOG_MISSING", catalogPath);
            }
            if (Foundation.GameStart.ArenaDirectSourceRuntimeV01.Active)
            {
                RegisterExistingOnDemandStores();
            }
        }

        /// <summary>
        /// Does nothing if the map is already registered or direct-source mode is off. Otherwise it
        /// asks the direct content request for the map's catalog and root and registers every entry
        /// in that catalog.
        /// </summary>
        private void EnsureDirectMap(string mapId)
        {
            if (entries.ContainsKey(mapId) || !Foundation.GameStart.ArenaDirectSourceRuntimeV01.Active)
            {
                return;
            }
            var request = Foundation.GameStart.ArenaDirectContentRequestV01.RequireMap(mapId);
            var requested = LoadCatalog(request.CatalogPath);
            RegisterCatalog(request.StoreRoot, requested);
            // The requested catalog may validate and register without containing this id; that
            // case is an error rather than a silent miss.
            if (!entries.ContainsKey(mapId))
            {
                throw new InvalidOperationException(
                    "DIRECT_MAP_REQUEST_DID_NOT_REGISTER_MAP:" + mapId);
            }
        }

        private void RegisterExistingOnDemandStores()
        {
        }

        /// <summary>
        /// Reads and validates a catalog from an explicit path. RegisterCatalog validates it again,
        /// which is harmless because Validate does not change state.
        /// </summary>
        private static ArenaProductionMapPackageCatalogV01 LoadCatalog(string path)
        {
            var requested = JsonSerializer.Deserialize<ArenaProductionMapPackageCatalogV01>(
                File.ReadAllText(path, Encoding.UTF8),
                JsonOptions)
                ?? throw new InvalidOperationException(
                    "MAP_PACKAGE_CATALOG_DESERIALIZED_NULL");
            requested.Validate();
            return requested;
        }

        /// <summary>
        /// Entries are added in catalog order. An id that is already registered is accepted only if
        /// its serialized JSON is identical; it then keeps its first root. Entries added before a
        /// conflicting one stay registered when the conflict exception is thrown.
        /// </summary>
        private void RegisterCatalog(string root, ArenaProductionMapPackageCatalogV01 value)
        {
            value.Validate();
            var normalizedRoot = Path.GetFullPath(root);
            foreach (var entry in value.Entries)
            {
                if (entries.TryGetValue(entry.MapId, out var existing))
                {
                    if (!string.Equals(
                        JsonSerializer.Serialize(existing, JsonOptions),
                        JsonSerializer.Serialize(entry, JsonOptions),
                        StringComparison.Ordinal))
                    {
                        // A direct selected first map must never be repaired by a
                        // later private copy that shares its stable identity.
                        throw new InvalidOperationException(
                            "MAP_PACKAGE_CATALOG_CONFLICT:" + entry.MapId);
                    }
                    continue;
                }
                entries.Add(entry.MapId, entry);
                entryRoots.Add(entry.MapId, normalizedRoot);
            }
        }

        /// <summary>
        /// Trimming trailing separators and then appending one prevents sibling prefixes from
        /// matching. With root "/data/store", "maps/a.gz" resolves to "/data/store/maps/a.gz",
        /// while a path that resolves into "/data/store2" is rejected. Matching ignores case where
        /// the separator is a backslash.
        /// </summary>
        private static string ResolveOwnedPath(string rootPath, string relative)
        {
            var root = Path.GetFullPath(rootPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var candidate = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!candidate.StartsWith(root + Path.DirectorySeparatorChar, Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            {
                throw new InvalidOperationException("MAP_PACKAGE_PATH_ESCAPES_STORE");
            }
            return candidate;
        }

        /// <summary>
        /// Throws every time it is called.
        /// </summary>
        private static void RequireLegacyStoreAllowed()
        {
            throw new InvalidOperationException(
                "PUBLIC_LEGACY_MAP_PACKAGE_STORE_FORBIDDEN");
        }

        /// <summary>
        /// Decodes strict UTF-8: the encoding is set to throw on invalid byte sequences, and
        /// byte-order-mark detection is turned off. All three streams are disposed when reading
        /// finishes.
        /// </summary>
        private static string DecodeGzip(byte[] bytes)
        {
            using (var source = new MemoryStream(bytes, false))
            using (var gzip = new System.IO.Compression.GZipStream(source, System.IO.Compression.CompressionMode.Decompress, false))
            using (var reader = new StreamReader(gzip, new UTF8Encoding(false, true), false))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Builds a new entry rather than mutating the registered one. The LevelIds and
        /// ArrivalAnchorIds arrays and the Materialization object are shared by reference with the
        /// source entry.
        /// </summary>
        private static ArenaProductionMapPackageCatalogEntryV01 ResolvedEntry(
            ArenaProductionMapPackageCatalogEntryV01 source,
            string packageSha256,
            string manifestSha256)
        {
            return new ArenaProductionMapPackageCatalogEntryV01
            {
                MapId = source.MapId,
                LocationId = source.LocationId,
                PackageRelativePath = source.PackageRelativePath,
                ManifestRelativePath = source.ManifestRelativePath,
                Compression = source.Compression,
                PackageSha256 = packageSha256,
                StoredPackageSha256 = source.StoredPackageSha256,
                ManifestSha256 = manifestSha256,
                LevelIds = source.LevelIds,
                ArrivalAnchorIds = source.ArrivalAnchorIds,
                Materialization = source.Materialization
            };
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the string and formats each byte as two lowercase hex digits,
        /// giving 64 characters that satisfy IsSha256.
        /// </summary>
        public static string Sha256(string value)
        {
            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(value));
                var text = new StringBuilder(bytes.Length * 2);
                foreach (var item in bytes)
                {
                    text.Append(item.ToString("x2", CultureInfo.InvariantCulture));
                }
                return text.ToString();
            }
        }

        /// <summary>
        /// Same lowercase hex formatting, applied to raw bytes. Load uses it for the stored-file
        /// check.
        /// </summary>
        public static string Sha256(byte[] value)
        {
            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(value);
                var text = new StringBuilder(bytes.Length * 2);
                foreach (var item in bytes)
                {
                    text.Append(item.ToString("x2", CultureInfo.InvariantCulture));
                }
                return text.ToString();
            }
        }

        /// <summary>
        /// Snake_case naming maps MapId to "map_id" when writing. Case-insensitive matching lets
        /// reads accept differently cased property names.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            PropertyNameCaseInsensitive = true
        };
    }
}
