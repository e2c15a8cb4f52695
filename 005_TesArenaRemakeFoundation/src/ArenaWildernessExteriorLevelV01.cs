/*
 * Defines a request for a wilderness window and the runtime window built from it, which bundles a
 * normalized map package, its manifests, interior entrances and a gzip-compressed JSON copy of the
 * package. PackageJson reads that JSON back only when the disposition is canonical, and checks the
 * decompressed text against the stored UTF-8 length. A small extension copies any sequence into an
 * array at an offset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using UnityEngine;

namespace TesArenaRemake.Foundation
{
    internal static class ArenaWildernessArrayCopyExtensionsV01
    {
        /// <summary>
        /// Writes elements in enumeration order from destinationIndex; if the sequence runs past
        /// the array end, the indexer throws after the earlier elements are already written.
        /// </summary>
        public static void CopyTo<T>(this IEnumerable<T> source, T[] destination, int destinationIndex)
        {
            foreach (T value in source)
                destination[destinationIndex++] = value;
        }
    }

    public sealed record ArenaWildernessRuntimeWindowRequestV01(
        string LocationId,
        uint GeneratorSeed,
        string SettlementBaseMifContext,
        int ClimateClass,
        int WindowBlockX,
        int WindowBlockY);

    public sealed record ArenaWildernessRuntimeWindowV01(
        string MapId,
        string LocationId,
        string LevelId,
        string StartAnchorId,
        int WindowBlockX,
        int WindowBlockY,
        string SettlementBaseMifContext,
        int ClimateClass,
        ArenaNormalizedMapPackage Package,
        ArenaMapPackageManifestV01 Manifest,
        byte[] CompressedPackageJson,
        int PackageJsonUtf8Length,
        string PackageSha256,
        ArenaWildernessCompositeManifestV01 CompositionManifest,
        IReadOnlyList<ArenaWildernessInteriorEntranceV01> InteriorEntrances)
    {
        public const string CanonicalPayloadDisposition = "CANONICAL_JSON_GZIP_SHA256";
        public const string StreamingPayloadDisposition = "SOURCE_COMPOSITION_RUNTIME_FINGERPRINT_SHA256";

        /// <summary>
        /// Defaults to the canonical disposition, so a window built without setting it is treated
        /// as carrying a readable gzip JSON payload.
        /// </summary>
        public string PackagePayloadDisposition { get; init; } = CanonicalPayloadDisposition;
        public int CompressedPackageJsonBytes => CompressedPackageJson.Length;
        public bool HasCanonicalPackagePayload => string.Equals(
            PackagePayloadDisposition,
            CanonicalPayloadDisposition,
            StringComparison.Ordinal);

        public string PackageJson
        {
            get
            {
                // With the streaming disposition the compressed bytes are not a JSON package, so
                // decoding is refused rather than attempted.
                if (!HasCanonicalPackagePayload)
                    throw new InvalidOperationException("WILDERNESS_RUNTIME_WINDOW_HAS_NO_CANONICAL_JSON_PAYLOAD");
                using var compressed = new MemoryStream(CompressedPackageJson, writable: false);
                using var gzip = new System.IO.Compression.GZipStream(
                    compressed,
                    System.IO.Compression.CompressionMode.Decompress);
                // Invalid UTF-8 throws instead of becoming replacement characters, and
                // byte-order-mark detection is off, so the bytes decode strictly as UTF-8.
                using var reader = new StreamReader(
                    gzip,
                    new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true),
                    detectEncodingFromByteOrderMarks: false,
                    bufferSize: 64 * 1024);
                string packageJson = reader.ReadToEnd();
                // Re-encoding catches truncated output or output whose byte length differs from
                // the recorded length; a same-length change still passes.
                if (Encoding.UTF8.GetByteCount(packageJson) != PackageJsonUtf8Length)
                    throw new InvalidDataException("WILDERNESS_PACKAGE_JSON_LENGTH_MISMATCH");
                return packageJson;
            }
        }
    }
}
