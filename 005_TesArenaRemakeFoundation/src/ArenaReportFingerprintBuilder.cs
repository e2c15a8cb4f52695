/*
 * Condenses a report's inputs into a fingerprint. Each of twenty-two sections is projected to a
 * chosen set of summary fields, serialized to compact JSON and hashed on its own. The name-to-hash
 * map is then serialized and hashed again to give one overall value. Equal inputs in the same
 * order give equal hashes, so two reports can be compared section by section or as a whole, and no
 * state is kept between calls beyond the shared serializer options.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace TesArenaRemake.Foundation
{
    public static class ArenaReportFingerprintBuilder
    {
        /// <summary>
        /// One options instance is shared by every StableHash call; System.Text.Json caches type
        /// metadata per instance and locks the options after first use, so changing a setting later
        /// throws. Compact output keeps indentation out of the hashed text. Since no naming policy
        /// or converters are set, property names stay as written in the projections and any
        /// enum-typed value is written as its number.
        /// </summary>
        private static readonly JsonSerializerOptions StableJsonOptions = new JsonSerializerOptions
        {
            WriteIndented = false
        };

        /// <summary>
        /// Sections built from anonymous projections hash only the listed members, so a new
        /// property on those metadata types leaves the hash unchanged until it is added to the
        /// projection. Sections passed straight to StableHash (layer grid through trigger binding
        /// summaries) serialize every public property of their runtime type, so any new or renamed
        /// property there changes the hash. JSON arrays keep element order, so lists must arrive in
        /// a repeatable order for two reports to match. A null startMif throws while the first
        /// section is built.
        /// </summary>
        public static ArenaReportFingerprintMetadata Build(
            FileMetadata startMif,
            IReadOnlyList<FileMetadata> referencedInfoFiles,
            IReadOnlyList<InfMetadata> infoMetadata,
            IReadOnlyList<MifLayerGridSummaryMetadata> layerGridSummaries,
            IReadOnlyList<ArenaLevelStructureSummaryMetadata> levelStructureSummaries,
            IReadOnlyList<ArenaPlaceholderSceneSummaryMetadata> placeholderSceneSummaries,
            IReadOnlyList<ArenaNavigationSummaryMetadata> navigationSummaries,
            IReadOnlyList<ArenaUnitySceneAdapterSummaryMetadata> unitySceneAdapterSummaries,
            IReadOnlyList<ArenaMeshChunkSummaryMetadata> meshChunkSummaries,
            IReadOnlyList<ArenaGrayboxSceneSummaryMetadata> grayboxSceneSummaries,
            IReadOnlyList<ArenaGrayboxMeshBufferSummaryMetadata> grayboxMeshBufferSummaries,
            IReadOnlyList<ArenaAssetDependencySummaryMetadata> assetDependencySummaries,
            IReadOnlyList<ArenaAssetAvailabilitySummaryMetadata> assetAvailabilitySummaries,
            IReadOnlyList<MifInteractionSummaryMetadata> interactionSummaries,
            IReadOnlyList<MifTriggerBindingSummaryMetadata> triggerBindingSummaries,
            IReadOnlyList<LayerReferenceMetadata> layerReferences,
            IReadOnlyList<ArenaTextureFileMetadata> textureMetadata,
            IReadOnlyList<ArenaPaletteFileMetadata> paletteMetadata,
            IReadOnlyList<ArenaTextureResolutionSummaryMetadata> textureResolutionSummaries,
            IReadOnlyList<ArenaMaterialBindingSummaryMetadata> materialBindingSummaries,
            ArenaExecutableMetadata? executable,
            BsaMetadata? bsa)
        {
            // Ordinal sorting fixes the key order used when this map is itself serialized for the
            // overall hash, whatever order the entries are written in here:
            // "AssetAvailabilitySummaries" precedes "AssetDependencySummaries" and "Bsa" precedes
            // "Executable". Several projections shrink their data: InfoMetadata keeps only the
            // count of sound filenames, LayerReferences keep texture IDs and the flat index (null
            // when there is no flat), and texture and palette entries copy four File fields under
            // explicit names. Renaming a projected member changes its JSON key and therefore the
            // section hash.
            var hashes = new SortedDictionary<string, string>(System.StringComparer.Ordinal)
            {
                ["StartMif"] = StableHash(new
                {
                    startMif.RelativePath,
                    startMif.Length,
                    startMif.Sha256
                }),
                ["ReferencedInfoFiles"] = StableHash(referencedInfoFiles.Select(file => new
                {
                    file.RelativePath,
                    file.Source,
                    file.Length,
                    file.Sha256,
                    file.ArchiveOffset,
                    file.Compressed
                })),
                ["InfoMetadata"] = StableHash(infoMetadata.Select(info => new
                {
                    info.Filename,
                    info.DecodedSha256,
                    info.LineCount,
                    info.VoxelTextureEntryCount,
                    info.FlatTextureEntryCount,
                    info.SoundFilenames.Count,
                    info.TextBlockCount,
                    info.KeyCount,
                    info.RiddleCount,
                    info.LoreTextCount
                })),
                ["LayerGridSummaries"] = StableHash(layerGridSummaries),
                ["LevelStructureSummaries"] = StableHash(levelStructureSummaries),
                ["PlaceholderSceneSummaries"] = StableHash(placeholderSceneSummaries),
                ["NavigationSummaries"] = StableHash(navigationSummaries),
                ["UnitySceneAdapterSummaries"] = StableHash(unitySceneAdapterSummaries),
                ["MeshChunkSummaries"] = StableHash(meshChunkSummaries),
                ["GrayboxSceneSummaries"] = StableHash(grayboxSceneSummaries),
                ["GrayboxMeshBufferSummaries"] = StableHash(grayboxMeshBufferSummaries),
                ["AssetDependencySummaries"] = StableHash(assetDependencySummaries),
                ["AssetAvailabilitySummaries"] = StableHash(assetAvailabilitySummaries),
                ["InteractionSummaries"] = StableHash(interactionSummaries),
                ["TriggerBindingSummaries"] = StableHash(triggerBindingSummaries),
                ["LayerReferences"] = StableHash(layerReferences.Select(reference => new
                {
                    reference.LevelIndex,
                    reference.LayerTag,
                    reference.Value,
                    reference.Count,
                    reference.Kind,
                    reference.DoorType,
                    reference.Facing,
                    Textures = reference.Textures.Select(texture => texture.TextureId).ToArray(),
                    FlatIndex = reference.Flat?.FlatIndex
                })),
                ["TextureMetadata"] = StableHash(textureMetadata.Select(texture => new
                {
                    texture.Filename,
                    texture.Extension,
                    texture.DependencyKinds,
                    Source = texture.File.Source,
                    Exists = texture.File.Exists,
                    Length = texture.File.Length,
                    Sha256 = texture.File.Sha256,
                    texture.IsSupportedForTextureMetadata,
                    texture.IsValidForTextureUse,
                    texture.TextureCount,
                    texture.UniformWidth,
                    texture.UniformHeight,
                    texture.MinWidth,
                    texture.MaxWidth,
                    texture.MinHeight,
                    texture.MaxHeight,
                    texture.HeaderLength,
                    texture.FirstImageXOffset,
                    texture.FirstImageYOffset,
                    texture.ImageFlags,
                    texture.Compression,
                    texture.EncodedDataLength,
                    texture.ExpectedDecodedByteCount,
                    texture.SetChunkSizeBytes,
                    texture.SetLengthMultipleOfChunkSize,
                    texture.SetUsedTbs2Padding,
                    texture.HasEmbeddedPaletteFlag,
                    texture.PaletteDataOffset
                })),
                ["PaletteMetadata"] = StableHash(paletteMetadata.Select(palette => new
                {
                    palette.Filename,
                    palette.Kind,
                    Source = palette.File.Source,
                    Exists = palette.File.Exists,
                    Length = palette.File.Length,
                    Sha256 = palette.File.Sha256,
                    palette.IsValidForPaletteUse,
                    palette.HeaderLength,
                    palette.LengthField,
                    palette.LengthFieldMatchesFileLength,
                    palette.VersionHex,
                    palette.VersionMatchesOriginalArenaBehaviorValue,
                    palette.ImageWidth,
                    palette.ImageHeight,
                    palette.ImageFlags,
                    palette.ImageDataLength,
                    palette.HasEmbeddedPaletteFlag,
                    palette.PaletteDataOffset,
                    palette.PaletteDataLength,
                    palette.ColorTripletCount,
                    palette.ColorCount
                })),
                ["TextureResolutionSummaries"] = StableHash(textureResolutionSummaries.Select(summary => new
                {
                    summary.Scheme,
                    summary.ResolutionCount,
                    summary.ReplacementCount,
                    summary.LocalInstallFallbackInMemoryCount,
                    summary.MissingCount,
                    summary.UnsupportedCount,
                    summary.MetadataOnlyCount,
                    summary.ExtensionCounts,
                    summary.MaterialKindCounts,
                    summary.ModeCounts,
                    Resolutions = summary.Resolutions.Select(resolution => new
                    {
                        resolution.Filename,
                        resolution.Extension,
                        resolution.DependencyKinds,
                        resolution.Mode,
                        resolution.MaterialKind,
                        resolution.HasReplacement,
                        resolution.LocalFileExists,
                        resolution.IsSupportedForTextureMetadata,
                        resolution.IsValidForTextureUse,
                        resolution.TextureCount,
                        resolution.UniformWidth,
                        resolution.UniformHeight,
                        resolution.MinWidth,
                        resolution.MaxWidth,
                        resolution.MinHeight,
                        resolution.MaxHeight,
                        resolution.Compression,
                        resolution.HasEmbeddedPaletteFlag,
                        resolution.PaletteStrategy,
                        resolution.Parser
                    })
                })),
                ["MaterialBindingSummaries"] = StableHash(materialBindingSummaries.Select(summary => new
                {
                    summary.LevelIndex,
                    summary.Scheme,
                    summary.BindingCount,
                    summary.ReplacementCount,
                    summary.LocalInstallFallbackInMemoryCount,
                    summary.MissingCount,
                    summary.UnsupportedCount,
                    summary.MetadataOnlyCount,
                    summary.UnresolvedCount,
                    summary.SourceLayerCounts,
                    summary.SourceKindCounts,
                    summary.RoleCounts,
                    summary.ModeCounts,
                    Bindings = summary.Bindings.Select(binding => new
                    {
                        binding.Key,
                        binding.LevelIndex,
                        binding.SourceLayer,
                        binding.SourceKind,
                        binding.SourceValueHex,
                        binding.SourceCount,
                        binding.Role,
                        binding.AssetKind,
                        binding.Filename,
                        binding.TextureId,
                        binding.ClampedTextureId,
                        binding.SetIndex,
                        binding.FlatIndex,
                        binding.ItemId,
                        binding.ResolutionMode,
                        binding.MaterialKind,
                        binding.PaletteStrategy,
                        binding.TextureCount,
                        binding.UniformWidth,
                        binding.UniformHeight
                    })
                })),
                ["Executable"] = StableHash(executable == null ? null : new
                {
                    executable.File.RelativePath,
                    executable.File.Exists,
                    executable.File.Length,
                    executable.File.Sha256,
                    executable.DosHeader?.HasMzSignature,
                    executable.DosHeader?.ImageSizeMatchesFileLength,
                    executable.CompressionProbe?.ReadyForCleanPkliteUnpack,
                    executable.PkliteUnpack?.Succeeded,
                    executable.PkliteUnpack?.CandidateOffsetsTried
                }),
                ["Bsa"] = StableHash(bsa == null ? null : new
                {
                    bsa.RelativePath,
                    bsa.Length,
                    bsa.Sha256,
                    bsa.EntryCount,
                    bsa.InfEntryCount,
                    bsa.PayloadFooterMatch
                })
            };

            // The version label is returned beside the hashes but is not part of either hashed
            // value, so overallHash depends only on the section hashes.
            var schemaVersion = "arena-report-summary-v6";
            // Hashes the sorted name-to-hash map, giving a hash of hashes: a change in any one of
            // the twenty-two sections changes that entry's string and therefore this value, while
            // comparing the individual entries shows which section differed.
            var overallHash = StableHash(hashes);
            return new ArenaReportFingerprintMetadata(
                schemaVersion,
                overallHash,
                hashes,
                "summary/file-hash metadata only; no raw Arena asset bytes, texture pixels, palette colors, image pixels, runtime grids, cells, primitives, scene objects, triggers, chunks, graybox plans, mesh buffers, dependencies, texture resolution plans, material binding plans, raw resolutions, or Unity materials are included");
        }

        /// <summary>
        /// Turns any value into a hash of its compact JSON text. A null value serializes as the
        /// literal null, so a missing executable or BSA still yields a fixed hash that differs from
        /// that of a present object. An empty list serializes as [] and likewise yields its own
        /// fixed hash, distinct from null. Members reached through ?. in the executable projection
        /// become JSON null when the nested header, probe or unpack result is absent.
        /// </summary>
        private static string StableHash(object? value)
        {
            // Serialization uses the runtime type of value, not object, so anonymous projections
            // and record lists write their actual public properties, and nested sequences become
            // JSON arrays in enumeration order.
            var json = JsonSerializer.Serialize(value, StableJsonOptions);
            // The JSON text is encoded as UTF-8 before hashing, so identical text always gives
            // identical bytes and hence the same hex string from Hashing.Sha256Hex.
            return Hashing.Sha256Hex(Encoding.UTF8.GetBytes(json));
        }
    }
}
