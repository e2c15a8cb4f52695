/*
 * Builds one JSON manifest, as bytes, for a single accepted asset key. It starts from an embedded
 * gzip catalog of tab-separated rows and checks that catalog, two routing index files and every
 * referenced source member against pinned lengths and SHA-256 values. RequireCanonicalAsset is the
 * entry point: it checks the source session, compiles at most once per source identity under a
 * lock, caches the result and hands out copies. Compile runs four stages in order: load the
 * catalog, validate both routing indexes, cross-check rows against routes and source hashes, then
 * serialize. It serializes in pretty form, which is returned, and in compact form, which is only
 * hashed; both results must match pinned values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TesArenaRemake.Foundation.GameStart
{
    internal static partial class ArenaInProcessPresentationManifestCompilerV01
    {
        /// <summary>
        /// The only key this compiler accepts. Incoming keys are passed through Normalize and then
        /// compared ordinally, so the comparison is case-sensitive.
        /// </summary>
        private const string CompatibleAssetKey =
            "Arena/ClassicOriginal/Presentation/Data/ARENA_CLASSIC_PRESENTATION_UNITY_ASSET_MANIFEST_V01.json";
        /// <summary>
        /// 857 atlas rows plus 5 presentation rows must add up to this total. LoadCompilerCatalog
        /// checks the line count and both family counts against these values.
        /// </summary>
        private const int ExpectedRowCount = 862;
        private const int ExpectedAtlasRows = 857;
        private const int ExpectedPresentationRows = 5;
        /// <summary>
        /// The pinned length and hash of the pretty payload. The visual routing index must carry
        /// these same values in its route "bytes" and "artifact_sha256", so the index file and the
        /// compiled output have to agree with each other.
        /// </summary>
        private const int ExpectedPayloadLength = 547_371;
        private const string ExpectedPayloadSha256 =
            "e388922914171ea7ea5b7a6100751f1b289e7cd3d57dbc25177d66d1e5820468";
        /// <summary>
        /// The hash of the compact serialization. It must also equal the single entry in the
        /// route's "normalized_hashes" array.
        /// </summary>
        private const string ExpectedNormalizedSha256 =
            "cb79a5edf017dd950071fb8f6062151d0e8315340af53ff7b1adf6211a0eb4d1";
        /// <summary>
        /// The length and hash of the decompressed catalog. Both are checked before any line of the
        /// catalog is parsed.
        /// </summary>
        private const int EmbeddedCatalogLength = 265_416;
        private const string EmbeddedCatalogSha256 =
            "283da9aab3340bcb7d877e6ac7a887b91f21ea33c98162a9bd2f9a74b821eb34";
        private const string VisualProducerId = "PRESENTATION_STATIC_GRAPH_V01";
        /// <summary>
        /// The asset-key prefix decides a row's family. Keys under this prefix are ATLAS; keys
        /// under PresentationPrefix are PRESENTATION; a key under neither prefix is rejected.
        /// </summary>
        private const string AtlasPrefix = "Arena/ClassicOriginal/Atlas/Textures/";
        private const string PresentationPrefix = "Arena/ClassicOriginal/Presentation/Textures/Cutout/";

        /// <summary>
        /// The cached payload and the source identity it was compiled for. Both are read and
        /// written only while Sync is held, and they are always assigned together.
        /// </summary>
        private static string? cachedSourceIdentity;
        private static byte[]? cachedPayload;
        private static readonly object Sync = new object();
        private static readonly string EmbeddedCatalogGzipBase64;
        private static readonly string[] WaterFrameGuids;

        /// <summary>
        /// Uses the same normalization and ordinal comparison as RequireCanonicalAsset. A true
        /// result therefore means that method will not reject the key at the key check.
        /// </summary>
        internal static bool SupportsAsset(string? compatibleAssetKey) =>
            string.Equals(Normalize(compatibleAssetKey), CompatibleAssetKey, StringComparison.Ordinal);

        internal static byte[] RequireCanonicalAsset(string? compatibleAssetKey)
        {
            string key = Normalize(compatibleAssetKey);
            if (!string.Equals(key, CompatibleAssetKey, StringComparison.Ordinal))
                throw new InvalidOperationException("ARENA_PRESENTATION_MANIFEST_ASSET_UNSUPPORTED:" + key);
            // The session is verified before its identity is read. Nothing is compiled or served
            // from cache for a session that has already become invalid.
            IArenaSourceSession session = ArenaDirectSourceRuntimeV01.ValidatedSourceSession;
            session.VerifyStillValid();
            string sourceIdentity = ArenaDirectSourceRuntimeV01.SourceSessionIdentity;
            byte[] payload;
            lock (Sync)
            {
                // Recompiles when nothing is cached yet or when the source identity has changed.
                // If Compile throws, the assignments below are skipped, so the cache keeps its
                // previous pair.
                if (cachedPayload == null || !string.Equals(
                    cachedSourceIdentity, sourceIdentity, StringComparison.Ordinal))
                {
                    // Compilation runs inside the lock. Concurrent callers wait for the first
                    // compile to finish and then reuse its result instead of compiling again.
                    payload = Compile(
                        sourceIdentity, session, ArenaDirectSourceRuntimeV01.ValidatedSourceProvider);
                    cachedSourceIdentity = sourceIdentity;
                    cachedPayload = payload;
                }
                else
                {
                    payload = cachedPayload;
                }
            }
            // Verifies the session again after the possibly long compile or lock wait. A session
            // invalidated in the meantime causes a throw instead of returning a payload.
            session.VerifyStillValid();
            // Returns a copy, so a caller that modifies its array cannot alter the cached bytes
            // served to later callers.
            return (byte[])payload.Clone();
        }

        private static byte[] Compile(
            string sourceIdentity,
            IArenaSourceSession session,
            ArenaFileProvider provider)
        {
            // The identity must be exactly 64 characters and pass IsLowerHex. That is the same
            // shape the code requires of SHA-256 fields elsewhere in this class.
            if (string.IsNullOrWhiteSpace(sourceIdentity) ||
                sourceIdentity.Length != 64 ||
                !IsLowerHex(sourceIdentity, 64))
                throw new InvalidDataException("ARENA_PRESENTATION_MANIFEST_SOURCE_IDENTITY_INVALID");
            session.VerifyStillValid();
            List<MaterialRow> rows = LoadCompilerCatalog();
            // Both manifest paths are resolved through ResolveOwnedPath under the application base
            // directory. They are not taken from user input.
            string hydratorRoot = ArenaRuntimeContentRootV01.ResolveOwnedPath(
                Path.GetFullPath(AppContext.BaseDirectory), "Runtime/hydrator-runtime");
            string mainPath = ArenaRuntimeContentRootV01.ResolveOwnedPath(
                hydratorRoot, "manifests/ARENA_ON_DEMAND_ROUTING_INDEX_V01.json");
            string visualPath = ArenaRuntimeContentRootV01.ResolveOwnedPath(
                hydratorRoot, "manifests/ARENA_ON_DEMAND_VISUAL_ROUTING_V01.json");
            // Each routing index is read through RequirePinnedFile with a pinned hash. The main
            // index hash is also required in the visual index's
            // "authority.main_routing_index_sha256", which ties the two files to each other.
            byte[] mainBytes = RequirePinnedFile(
                mainPath, "937e8df0e696c8c89ee839dd0ac8dc4b2532e583ffb86d5e5418b1a74b32c4d6",
                "ARENA_PRESENTATION_MANIFEST_MAIN_ROUTING_INDEX");
            byte[] visualBytes = RequirePinnedFile(
                visualPath, "508c3662acd4155d1c7d4a0b441ff0976e70431184da2e0ecf57e2a93c206301",
                "ARENA_PRESENTATION_MANIFEST_VISUAL_ROUTING_INDEX");
            using JsonDocument mainDocument = JsonDocument.Parse(mainBytes);
            using JsonDocument visualDocument = JsonDocument.Parse(visualBytes);
            // The main index provides the per-asset route objects. The visual index provides the
            // list of source members that the artifact may read.
            JsonElement mainAssets = ValidateMainRoutingIndex(mainDocument.RootElement);
            string[] artifactSourceMembers = ValidateVisualRoutingIndex(visualDocument.RootElement);
            ValidateRowsAgainstRoutesAndSource(rows, mainAssets, artifactSourceMembers, provider, session);
            // Only the pretty form is returned. The compact form below is built solely so its hash
            // can be compared with the normalized hash.
            byte[] payload = Serialize(rows, pretty: true);
            if (payload.Length != ExpectedPayloadLength ||
                !string.Equals(Sha256Hex(payload), ExpectedPayloadSha256, StringComparison.Ordinal))
                throw new InvalidDataException("ARENA_PRESENTATION_MANIFEST_CANONICAL_PAYLOAD_MISMATCH");
            if (!string.Equals(Sha256Hex(Serialize(rows, pretty: false)), ExpectedNormalizedSha256,
                StringComparison.Ordinal))
                throw new InvalidDataException("ARENA_PRESENTATION_MANIFEST_NORMALIZED_HASH_MISMATCH");
            session.VerifyStillValid();
            return payload;
        }

        private static List<MaterialRow> LoadCompilerCatalog()
        {
            // Decompresses the whole catalog into memory first, because its length and hash have
            // to be checked before any text is parsed.
            byte[] gzip = Convert.FromBase64String(EmbeddedCatalogGzipBase64);
            byte[] catalog;
            using (MemoryStream input = new MemoryStream(gzip, writable: false))
            using (GZipStream gzipStream = new GZipStream(input, CompressionMode.Decompress, leaveOpen: false))
            using (MemoryStream output = new MemoryStream())
            {
                gzipStream.CopyTo(output);
                catalog = output.ToArray();
            }
            if (catalog.Length != EmbeddedCatalogLength ||
                !string.Equals(Sha256Hex(catalog), EmbeddedCatalogSha256, StringComparison.Ordinal))
                throw new InvalidDataException("ARENA_PRESENTATION_MANIFEST_COMPILER_CATALOG_IDENTITY_MISMATCH");
            // The text is split on '\n' with empty entries removed, so blank lines and a trailing
            // newline do not count as rows. A '\r' would stay at the end of the last field, making
            // the transparency mode invalid, so such a row is rejected.
            string[] lines = Encoding.UTF8.GetString(catalog).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length != ExpectedRowCount)
                throw new InvalidDataException("ARENA_PRESENTATION_MANIFEST_COMPILER_CATALOG_ROW_COUNT_MISMATCH");
            List<MaterialRow> rows = new List<MaterialRow>(ExpectedRowCount);
            HashSet<string> identities = new HashSet<string>(StringComparer.Ordinal);
            foreach (string line in lines)
            {
                // Each row must have exactly eight tab-separated fields, and none of them may be
                // blank. The fields are passed to MaterialRow in file order.
                string[] fields = line.Split(new[] { '\t' });
                if (fields.Length != 8 || fields.Any(string.IsNullOrWhiteSpace))
                    throw new InvalidDataException("ARENA_PRESENTATION_MANIFEST_COMPILER_CATALOG_ROW_INVALID");
                MaterialRow row = new MaterialRow(
                    fields[0], fields[1], fields[2], fields[3], fields[4],
                    fields[5], fields[6], fields[7]);
                ValidateCompilerRow(row);
                // Rows are unique by texture identity together with transparency mode. The same
                // texture may therefore appear once as OPAQUE and once as INDEX_0_BINARY_CUTOUT,
                // but never twice with the same mode.
                if (!identities.Add(row.TextureIdentity + "\n" + row.TransparencyMode))
                    throw new InvalidDataException("ARENA_PRESENTATION_MANIFEST_COMPILER_CATALOG_DUPLICATE");
                rows.Add(row);
            }
            // An ordinal sort gives a fixed row order whatever the order of lines in the catalog.
            // The pinned payload hashes depend on that order.
            rows = rows
                .OrderBy(value => value.TextureIdentity, StringComparer.Ordinal)
                .ThenBy(value => value.TransparencyMode, StringComparer.Ordinal)
                .ToList();
            int atlasRows = rows.Count(value => value.AssetKey.StartsWith(AtlasPrefix, StringComparison.Ordinal));
            int presentationRows = rows.Count(value =>
                value.AssetKey.StartsWith(PresentationPrefix, StringComparison.Ordinal));
            // Row validation already requires one of the two prefixes, so the sum check repeats
            // the total. The per-family counts still catch rows that were moved from one family to
            // the other.
            if (atlasRows != ExpectedAtlasRows ||
                presentationRows != ExpectedPresentationRows ||
                atlasRows + presentationRows != ExpectedRowCount)
                throw new InvalidDataException("ARENA_PRESENTATION_MANIFEST_COMPILER_CATALOG_FAMILY_COUNT_MISMATCH");
            return rows;
        }

        /// <summary>
        /// Rejects a row unless all of these hold: the asset key is under a known prefix, contains
        /// no ".." or backslash, and ends in ".png"; the texture identity ends with "#frame:N",
        /// where N is taken from the file name; the source member equals the identity text before
        /// the first '#'; both hashes are 64 lowercase hex characters; both GUIDs are 32; and the
        /// mode is one of the two known values.
        /// </summary>
        private static void ValidateCompilerRow(MaterialRow row)
        {
            bool asset = row.AssetKey.StartsWith(AtlasPrefix, StringComparison.Ordinal) ||
                                   row.AssetKey.StartsWith(PresentationPrefix, StringComparison.Ordinal);
            if (!asset ||
                row.AssetKey.Contains("..", StringComparison.Ordinal) ||
                row.AssetKey.Contains('\\') ||
                !row.AssetKey.EndsWith(".png", StringComparison.Ordinal) ||
                !row.TextureIdentity.EndsWith("#frame:" + RequireFrameSuffix(row.AssetKey), StringComparison.Ordinal) ||
                !string.Equals(row.SourceMember, row.TextureIdentity.Split('#')[0], StringComparison.Ordinal) ||
                !IsLowerHex(row.SourceSha256, 64) ||
                !IsLowerHex(row.DerivedPngSha256, 64) ||
                !IsLowerHex(row.TextureGuid, 32) ||
                !IsLowerHex(row.MaterialGuid, 32) ||
                (row.TransparencyMode != "OPAQUE" && row.TransparencyMode != "INDEX_0_BINARY_CUTOUT"))
                throw new InvalidDataException(
                    "ARENA_PRESENTATION_MANIFEST_COMPILER_CATALOG_VALUE_INVALID:" + row.AssetKey);
        }

        /// <summary>
        /// Extracts the frame number from the file name and returns it without leading zeros.
        /// Example: "ABC_FRAME_012.png" gives start after "_FRAME_", end at '.', text "012", value
        /// 12, result "12". So the texture identity must end in "#frame:12".
        /// </summary>
        private static string RequireFrameSuffix(string assetKey)
        {
            string fileName = Path.GetFileName(assetKey);
            int framePosition = fileName.IndexOf("_FRAME_", StringComparison.OrdinalIgnoreCase);
            if (framePosition < 0)
                framePosition = fileName.IndexOf("_frame_", StringComparison.Ordinal);
            if (framePosition < 0)
                throw new InvalidDataException("ARENA_PRESENTATION_MANIFEST_TEXTURE_FRAME_MISSING:" + assetKey);
            // 7 is the length of "_FRAME_", so start points at the first character after the
            // marker.
            int start = framePosition + 7;
            // The number ends at the first "__" after it, or else at the first '.'. If neither is
            // found, end is -1, the empty string fails to parse, and the row is rejected.
            int end = fileName.IndexOf("__", start, StringComparison.Ordinal);
            if (end < 0)
                end = fileName.IndexOf('.', start);
            // Negative values are rejected. int.TryParse would otherwise accept a leading '-'
            // sign.
            if (!int.TryParse(end > start ? fileName.Substring(start, end - start) : "", out int value) || value < 0)
                throw new InvalidDataException("ARENA_PRESENTATION_MANIFEST_TEXTURE_FRAME_INVALID:" + assetKey);
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Requires the expected schema id, a zero value for "bethesda_payload_bytes" under
        /// TryZero, and an object "assets" keyed by asset key. That object is returned for the
        /// per-row route lookups.
        /// </summary>
        private static JsonElement ValidateMainRoutingIndex(JsonElement root)
        {
            if (!TryString(root, "schema_id", out string? schema) ||
                schema != "ARENA_REBUILT_0_9_0_ON_DEMAND_ROUTING_INDEX_V01" ||
                !TryZero(root, "bethesda_payload_bytes") ||
                !root.TryGetProperty("assets", out JsonElement assets) ||
                assets.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("ARENA_PRESENTATION_MANIFEST_MAIN_ROUTING_INDEX_INVALID");
            return assets;
        }

        /// <summary>
        /// Checks the visual index's schema, its two zero-byte fields, and the main-index hash. It
        /// then checks the route under CompatibleAssetKey against this class's pinned producer id,
        /// payload hash, payload length and single normalized hash, and finally returns that
        /// route's source members.
        /// </summary>
        private static string[] ValidateVisualRoutingIndex(JsonElement root)
        {
            if (!TryString(root, "schema_id", out string? schema) ||
                schema != "ARENA_REBUILT_0_9_0_ON_DEMAND_VISUAL_ROUTING_V01" ||
                !TryZero(root, "bethesda_payload_bytes") ||
                !TryZero(root, "prehydrated_content_bytes") ||
                !root.TryGetProperty("authority", out JsonElement authority) ||
                !TryString(authority, "main_routing_index_sha256", out string? mainSha) ||
                mainSha != "937e8df0e696c8c89ee839dd0ac8dc4b2532e583ffb86d5e5418b1a74b32c4d6" ||
                !root.TryGetProperty("artifact_routes", out JsonElement artifactRoutes) ||
                artifactRoutes.ValueKind != JsonValueKind.Object ||
                !artifactRoutes.TryGetProperty(CompatibleAssetKey, out JsonElement route) ||
                !TryString(route, "producer_id", out string? producer) ||
                producer != VisualProducerId ||
                !TryString(route, "artifact_sha256", out string? artifactSha) ||
                artifactSha != ExpectedPayloadSha256 ||
                !route.TryGetProperty("bytes", out JsonElement bytes) ||
                !bytes.TryGetInt32(out int byteCount) ||
                byteCount != ExpectedPayloadLength ||
                !route.TryGetProperty("normalized_hashes", out JsonElement normalized) ||
                normalized.ValueKind != JsonValueKind.Array ||
                normalized.GetArrayLength() != 1 ||
                normalized[0].GetString() != ExpectedNormalizedSha256 ||
                !route.TryGetProperty("source_members", out JsonElement sourceMembers) ||
                sourceMembers.ValueKind != JsonValueKind.Array)
                throw new InvalidDataException("ARENA_PRESENTATION_MANIFEST_VISUAL_ROUTING_INDEX_INVALID");
            // Null and empty entries are dropped before counting. The remaining list must contain
            // exactly 520 names, with no duplicates even when case is ignored.
            string[] values = sourceMembers.EnumerateArray().Select(value => value.GetString() ?? "")
                .Where(value => value.Length > 0).ToArray();
            if (values.Length != 520 ||
                values.Distinct(StringComparer.OrdinalIgnoreCase).Count() != values.Length)
                throw new InvalidDataException("ARENA_PRESENTATION_MANIFEST_VISUAL_SOURCE_CONTRACT_INVALID");
            return values;
        }

        /// <summary>
        /// Checks that every expected source member can be opened. It then checks each row's route
        /// in the main index and compares each row's recorded source hash with a hash computed from
        /// the provider.
        /// </summary>
        private static void ValidateRowsAgainstRoutesAndSource(
            IReadOnlyList<MaterialRow> rows,
            JsonElement assets,
            IReadOnlyList<string> artifactSourceMembers,
            ArenaFileProvider provider,
            IArenaSourceSession session)
        {
            // Archive prefixes are stripped and the set ignores case. Members that differ only by
            // prefix or case therefore collapse into one entry.
            HashSet<string> expected = new HashSet<string>(
                artifactSourceMembers.Select(StripArchivePrefix), StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> sourceHashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Every listed member must exist, including members that no row references. Iterating
            // in sorted order makes the first missing member reported the same on every run.
            foreach (string sourceMember in expected.OrderBy(value => value, StringComparer.OrdinalIgnoreCase))
            {
                if (!provider.TryOpenReadOnly(sourceMember, out _))
                    throw new FileNotFoundException(
                        "ARENA_PRESENTATION_MANIFEST_REFERENCED_SOURCE_MISSING", sourceMember);
            }
            foreach (MaterialRow row in rows)
            {
                // The row's source member must be in the artifact list, and its asset key must
                // have a main-index route. That route must be IN_PROCESS_SOURCE_INDEX, belong to
                // the matching family, carry a lowercase route hash, list this member, have
                // exactly one normalized hash and have non-empty decoder ids.
                if (!expected.Contains(row.SourceMember) ||
                    !assets.TryGetProperty(row.AssetKey, out JsonElement route) ||
                    !TryString(route, "route_kind", out string? kind) ||
                    kind != "IN_PROCESS_SOURCE_INDEX" ||
                    !TryString(route, "family", out string? family) ||
                    family != (row.AssetKey.StartsWith(AtlasPrefix, StringComparison.Ordinal) ? "ATLAS" : "PRESENTATION") ||
                    !TryString(route, "route_sha256", out string? routeSha) ||
                    !IsLowerHex(routeSha, 64) ||
                    !StringArrayContains(route, "source_members", row.SourceMember) ||
                    !HasOneLowerHash(route, "normalized_hashes") ||
                    !HasNonEmptyStringArray(route, "decoder_ids"))
                    throw new InvalidDataException(
                        "ARENA_PRESENTATION_MANIFEST_ROUTE_CONTRACT_MISMATCH:" + row.AssetKey);
                // Hashes each source member only once, even when many frame rows share it. The
                // hash is lowercased so the ordinal comparison with the catalog's lowercase hex
                // holds.
                if (!sourceHashes.TryGetValue(row.SourceMember, out string? hash))
                {
                    hash = Hashing.Sha256Hex(
                        provider.OpenReadOnly(row.SourceMember).Memory).ToLowerInvariant();
                    sourceHashes[row.SourceMember] = hash;
                }
                if (!string.Equals(hash, row.SourceSha256, StringComparison.Ordinal))
                    throw new InvalidDataException(
                        "ARENA_PRESENTATION_MANIFEST_SOURCE_HASH_MISMATCH:" + row.SourceMember);
            }
            session.VerifyStillValid();
        }

        /// <summary>
        /// Entries are compared after their archive prefix is stripped and with case ignored,
        /// matching how the expected set was built.
        /// </summary>
        private static bool StringArrayContains(JsonElement owner, string name, string sourceMember)
        {
            if (!owner.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.Array)
                return false;
            return value.EnumerateArray()
                .Select(item => StripArchivePrefix(item.GetString() ?? ""))
                .Any(item => string.Equals(item, sourceMember, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// True only when the array has exactly one element and that element passes IsLowerHex at
        /// length 64. A missing property or a non-array value returns false.
        /// </summary>
        private static bool HasOneLowerHash(JsonElement owner, string name)
        {
            return owner.TryGetProperty(name, out JsonElement value) &&
                   value.ValueKind == JsonValueKind.Array &&
                   value.GetArrayLength() == 1 &&
                   IsLowerHex(value[0].GetString() ?? "", 64);
        }

        /// <summary>
        /// Every element must be a JSON string that is not whitespace. An empty array fails the
        /// check.
        /// </summary>
        private static bool HasNonEmptyStringArray(JsonElement owner, string name)
        {
            return owner.TryGetProperty(name, out JsonElement value) &&
                   value.ValueKind == JsonValueKind.Array &&
                   value.GetArrayLength() > 0 &&
                   value.EnumerateArray().All(item =>
                       item.ValueKind == JsonValueKind.String &&
                       !string.IsNullOrWhiteSpace(item.GetString()));
        }

        /// <summary>
        /// The capacity is only a sizing hint. The pretty form is sized to its pinned length.
        /// </summary>
        private static byte[] Serialize(IReadOnlyList<MaterialRow> rows, bool pretty)
        {
            StringBuilder text = new StringBuilder(pretty ? ExpectedPayloadLength : 500_000);
            if (pretty)
                SerializePretty(text, rows);
            else
                SerializeCompact(text, rows);
            return Encoding.UTF8.GetBytes(text.ToString());
        }

        /// <summary>
        /// Writes keys in a fixed alphabetical order, indents two spaces per level and ends lines
        /// with "\n", including one after the closing brace. Any change to spacing, key order or
        /// the constant values changes the bytes and fails the pinned length and hash check.
        /// </summary>
        private static void SerializePretty(StringBuilder text, IReadOnlyList<MaterialRow> rows)
        {
            text.Append("{\n");
            AppendPrettyProperty(text, 1, "catalog_guid", "0a44a0fb91ffb7b4d9ed302581038572", true);
            AppendPrettyProperty(text, 1, "dry_chasm_material_guid",
                "99f099033911a224b85be8ec25fb8790", true);
            AppendPrettyInteger(text, 1, "dry_chasm_palette_index", 112, true);
            AppendPrettyInteger(text, 1, "fixture_families", 59, true);
            text.Append("  \"material_entries\": [\n");
            for (int index = 0; index < rows.Count; index++)
            {
                MaterialRow row = rows[index];
                text.Append("    {\n");
                AppendPrettyProperty(text, 3, "DerivedPngSha256", row.DerivedPngSha256, true);
                AppendPrettyProperty(text, 3, "SourceSha256", row.SourceSha256, true);
                AppendPrettyProperty(text, 3, "TextureIdentity", row.TextureIdentity, true);
                AppendPrettyProperty(text, 3, "TransparencyMode", row.TransparencyMode, true);
                AppendPrettyProperty(text, 3, "material_guid", row.MaterialGuid, true);
                AppendPrettyProperty(text, 3, "material_path", MaterialPath(row), true);
                AppendPrettyProperty(text, 3, "texture_guid", row.TextureGuid, true);
                AppendPrettyProperty(text, 3, "texture_path", "Assets/" + row.AssetKey, false);
                text.Append("    }");
                // Adds a comma after every entry except the last, so the array stays valid JSON.
                text.Append(index + 1 == rows.Count ? "\n" : ",\n");
            }
            text.Append("  ],\n");
            AppendPrettyProperty(text, 1, "profile_guid", "a93a23fca94ff4a4d910cdfd8c1a4c54", true);
            AppendPrettyProperty(text, 1, "profile_id", "ARENA_CLASSIC_MAP_PRESENTATION_PROFILE_V01", true);
            AppendPrettyProperty(text, 1, "schema", "ARENA_CLASSIC_PRESENTATION_UNITY_ASSET_MANIFEST_V01", true);
            AppendPrettyProperty(text, 1, "two_sided_door_plane_mesh_guid",
                "2d617041439a3124e97e2aa05d06d20c", true);
            AppendPrettyProperty(text, 1, "uv_stable_box_mesh_guid",
                "7e82f7e7b7321cb46974a70b152d1522", true);
            text.Append("  \"water_frames\": [\n");
            // Each path is built from the zero-based index padded to three digits. For example,
            // index 7 gives "WATERANI__frame_007.png".
            for (int index = 0; index < WaterFrameGuids.Length; index++)
            {
                text.Append("    {\n");
                AppendPrettyProperty(text, 3, "guid", WaterFrameGuids[index], true);
                AppendPrettyProperty(text, 3, "path",
                    "Assets/Arena/ClassicOriginal/Presentation/Textures/Animated/WATERANI__frame_" +
                    index.ToString("000") + ".png", false);
                text.Append("    }");
                text.Append(index + 1 == WaterFrameGuids.Length ? "\n" : ",\n");
            }
            text.Append("  ],\n");
            AppendPrettyProperty(text, 1, "water_material_guid", "44bb692cd8ea8b04c98abe106344bb8f", false);
            text.Append("}\n");
        }

        /// <summary>
        /// Writes the same keys and values as SerializePretty but with no whitespace and no
        /// trailing newline. Its hash is compared with ExpectedNormalizedSha256.
        /// </summary>
        private static void SerializeCompact(StringBuilder text, IReadOnlyList<MaterialRow> rows)
        {
            text.Append('{');
            AppendCompactProperty(text, "catalog_guid", "0a44a0fb91ffb7b4d9ed302581038572", true);
            AppendCompactProperty(text, "dry_chasm_material_guid",
                "99f099033911a224b85be8ec25fb8790", true);
            AppendCompactInteger(text, "dry_chasm_palette_index", 112, true);
            AppendCompactInteger(text, "fixture_families", 59, true);
            AppendQuoted(text, "material_entries");
            text.Append(":");
            text.Append('[');
            for (int index = 0; index < rows.Count; index++)
            {
                if (index != 0)
                    text.Append(',');
                MaterialRow row = rows[index];
                text.Append('{');
                AppendCompactProperty(text, "DerivedPngSha256", row.DerivedPngSha256, true);
                AppendCompactProperty(text, "SourceSha256", row.SourceSha256, true);
                AppendCompactProperty(text, "TextureIdentity", row.TextureIdentity, true);
                AppendCompactProperty(text, "TransparencyMode", row.TransparencyMode, true);
                AppendCompactProperty(text, "material_guid", row.MaterialGuid, true);
                AppendCompactProperty(text, "material_path", MaterialPath(row), true);
                AppendCompactProperty(text, "texture_guid", row.TextureGuid, true);
                AppendCompactProperty(text, "texture_path", "Assets/" + row.AssetKey, false);
                text.Append('}');
            }
            text.Append("],");
            AppendCompactProperty(text, "profile_guid", "a93a23fca94ff4a4d910cdfd8c1a4c54", true);
            AppendCompactProperty(text, "profile_id", "ARENA_CLASSIC_MAP_PRESENTATION_PROFILE_V01", true);
            AppendCompactProperty(text, "schema", "ARENA_CLASSIC_PRESENTATION_UNITY_ASSET_MANIFEST_V01", true);
            AppendCompactProperty(text, "two_sided_door_plane_mesh_guid",
                "2d617041439a3124e97e2aa05d06d20c", true);
            AppendCompactProperty(text, "uv_stable_box_mesh_guid",
                "7e82f7e7b7321cb46974a70b152d1522", true);
            AppendQuoted(text, "water_frames");
            text.Append(":");
            text.Append('[');
            for (int index = 0; index < WaterFrameGuids.Length; index++)
            {
                if (index != 0)
                    text.Append(',');
                text.Append('{');
                AppendCompactProperty(text, "guid", WaterFrameGuids[index], true);
                AppendCompactProperty(text, "path",
                    "Assets/Arena/ClassicOriginal/Presentation/Textures/Animated/WATERANI__frame_" +
                    index.ToString("000") + ".png", false);
                text.Append('}');
            }
            text.Append("],");
            AppendCompactProperty(text, "water_material_guid", "44bb692cd8ea8b04c98abe106344bb8f", false);
            text.Append('}');
        }

        private static void AppendPrettyProperty(
            StringBuilder text, int indent, string name, string value, bool comma)
        {
            // Two spaces per level: level 1 is the top-level key, and level 3 is a key inside an
            // array element object.
            text.Append(' ', indent * 2);
            AppendQuoted(text, name);
            text.Append(": ");
            AppendQuoted(text, value);
            text.Append(comma ? ",\n" : "\n");
        }

        private static void AppendPrettyInteger(
            StringBuilder text, int indent, string name, int value, bool comma)
        {
            text.Append(' ', indent * 2);
            AppendQuoted(text, name);
            text.Append(": ");
            // StringBuilder.Append(int) writes the number in the current culture, not in a culture
            // fixed by the code, which matters for the pinned hashes.
            text.Append(value);
            text.Append(comma ? ",\n" : "\n");
        }

        private static void AppendCompactProperty(
            StringBuilder text, string name, string value, bool comma)
        {
            AppendQuoted(text, name);
            text.Append(':');
            AppendQuoted(text, value);
            if (comma)
                text.Append(',');
        }

        private static void AppendCompactInteger(
            StringBuilder text, string name, int value, bool comma)
        {
            AppendQuoted(text, name);
            text.Append(':');
            text.Append(value);
            if (comma)
                text.Append(',');
        }

        private static void AppendQuoted(StringBuilder text, string value)
        {
            text.Append('"');
            foreach (char character in value)
            {
                switch (character)
                {
                    case '"': text.Append("\\\""); break;
                    case '\\': text.Append("\\\\"); break;
                    case '\b': text.Append("\\b"); break;
                    case '\f': text.Append("\\f"); break;
                    case '\n': text.Append("\\n"); break;
                    case '\r': text.Append("\\r"); break;
                    case '\t': text.Append("\\t"); break;
                    default:
                        if (character < 32)
                            text.Append("\\u").Append(((int)character).ToString("x4"));
                        else
                            text.Append(character);
                        break;
                }
            }
            text.Append('"');
        }

        /// <summary>
        /// Uppercases the texture identity, replaces each character that is not a letter or digit
        /// with '_', then trims trailing underscores. Example: "ABC.IMG#frame:3" becomes
        /// "MAT_CLASSIC_PRESENTATION__ABC_IMG_FRAME_3".
        /// </summary>
        private static string MaterialPath(MaterialRow row)
        {
            StringBuilder safe = new StringBuilder("MAT_CLASSIC_PRESENTATION__");
            foreach (char character in row.TextureIdentity.ToUpperInvariant())
                safe.Append(char.IsLetterOrDigit(character) ? character : '_');
            string baseName = safe.ToString().TrimEnd('_');
            // Atlas materials get a mode suffix, "__OPAQUE" or "__CUTOUT_INDEX_0", so the two rows
            // for one texture map to different files. Presentation materials get no suffix.
            if (row.AssetKey.StartsWith(AtlasPrefix, StringComparison.Ordinal))
            {
                string suffix = row.TransparencyMode == "INDEX_0_BINARY_CUTOUT"
                    ? "CUTOUT_INDEX_0" : "OPAQUE";
                return "Assets/Arena/ClassicOriginal/Atlas/Materials/" + baseName + "__" + suffix + ".mat";
            }
            return "Assets/Arena/ClassicOriginal/Presentation/Materials/" + baseName + ".mat";
        }
    }
}
