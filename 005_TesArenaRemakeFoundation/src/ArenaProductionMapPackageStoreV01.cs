/*
 * Declares two record types that report on building a map package store: one summarizes a build's
 * map counts, byte sizes, SHA-256 hashes and determinism flags, and the other lists the payload
 * files.
 */
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TesArenaRemake.Foundation
{
    public sealed record ArenaProductionMapPackageStoreBuildResultV01(
        string Schema,
        string Result,
        string CompilerId,
        string MapCompilerId,
        string PresentationProfile,
        int ExpectedMapCount,
        int PackagedMapCount,
        int ArtifactHashReplayCount,
        int PayloadFileCount,
        long PackageUncompressedBytes,
        long PackageStoredBytes,
        long ManifestBytes,
        string CatalogSha256,
        string FileManifestSha256,
        bool DeterministicCompression,
        bool OutputHashReplay,
        string OutputRoot)
    {
        /// <summary>
        /// These init-only counts sit outside the positional constructor, so callers set them in an
        /// object initializer; any they omit stays 0.
        /// </summary>
        public int DirectMapCount
        {
            init; get;
        }

        public int MaterializedMapCount
        {
            init; get;
        }

        public int StoredPackageIdentityCount
        {
            init; get;
        }
    }

    /// <summary>
    /// PayloadFileCount and PayloadBytes are stored separately, and nothing here ties them to
    /// Files.
    /// </summary>
    public sealed record ArenaProductionMapPackageStoreFileManifestV01(
        string Schema,
        string Result,
        string CompilerId,
        int PayloadFileCount,
        long PayloadBytes,
        IReadOnlyList<ArenaProductionMapPackageStoreFileV01> Files);
}
