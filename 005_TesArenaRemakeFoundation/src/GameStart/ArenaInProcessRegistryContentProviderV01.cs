using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// Registry content read in process from the validated original files. The normalized ACD
/// module is the PKLITE-unpacked ACD.EXE, requested through the runtime content service under the
/// key the population records use, and accepted only when the packed file and the unpacked module
/// both match their pinned length and SHA-256.
/// </summary>
public static class ArenaInProcessRegistryContentProviderV01
{
    private const string AcdAssetId = "ACD.EXE";
    private const int PackedAcdLength = 174429;
    private const int UnpackedAcdLength = 305520;
    private const int CompressedStartOffset = 752;
    private const string PackedAcdSha256 = "40dfed48a66154feeda2dc33b9549570b4392874750101f264e7de25ece98a7d";
    private const string UnpackedAcdSha256 = "8999c88aef7a55c7d45b0da7383457b2d81e1824509036a8f9032be80ae981ca";

    public static byte[] RequireNormalizedAcdModule()
    {
        return ArenaDirectSourceRuntimeV01.RuntimeContentService.Require(new ArenaContentRequest<byte[]>(
            new ArenaContentKey(ArenaContentKind.RawSource, AcdAssetId, "PKLITE_NORMALIZED_MODULE_V01"),
            AcdModuleDecoder.Instance));
    }

    /// <summary>
    /// The notices shown on arriving after world travel. The code base does not name the source
    /// section that holds the original arrival text, so no original text is served: the list is
    /// empty (nothing is shown) once the source session is confirmed valid, and travel goes on.
    /// </summary>
    public static IReadOnlyList<string> RequireTravelArrivalNotice(string destinationName, long projectedWorldMinutes, int travelDays)
    {
        if (string.IsNullOrWhiteSpace(destinationName)) throw new ArgumentException("Destination name is required.", nameof(destinationName));
        ArenaDirectSourceRuntimeV01.RuntimeContentService.SourceSession.VerifyStillValid();
        return Array.Empty<string>();
    }

    /// <summary>
    /// The notice of a palace closed for the night. The code base does not name the source section
    /// that holds it, so it is refused with PALACE_CLOSED_NOTICE_SOURCE_SECTION_UNAVAILABLE.
    /// </summary>
    public static string RequirePalaceClosedNotice()
    {
        ArenaDirectSourceRuntimeV01.RuntimeContentService.SourceSession.VerifyStillValid();
        throw new InvalidDataException("PALACE_CLOSED_NOTICE_SOURCE_SECTION_UNAVAILABLE");
    }

    /// <summary>
    /// The bytes of a registry asset the content build placed under a Resources folder: the asset
    /// path's part after "Resources/", without its extension, is loaded as a text asset. A missing
    /// asset throws with the registry id.
    /// </summary>
    public static byte[] BuildCanonicalAsset(string registryId, string assetPath)
    {
        if (string.IsNullOrWhiteSpace(assetPath)) throw new ArgumentException("Asset path is required.", nameof(assetPath));
        const string ResourcesFolder = "Resources/";
        int start = assetPath.LastIndexOf(ResourcesFolder, StringComparison.Ordinal);
        string name = start < 0 ? assetPath : assetPath.Substring(start + ResourcesFolder.Length);
        name = Path.ChangeExtension(name, null);
        var asset = UnityEngine.Resources.Load<UnityEngine.TextAsset>(name)
            ?? throw new InvalidOperationException("REGISTRY_ASSET_MISSING:" + registryId);
        return asset.bytes;
    }

    private sealed class AcdModuleDecoder : IArenaContentDecoder<byte[]>
    {
        public static readonly AcdModuleDecoder Instance = new();
        public string Identity => "ARENA_ACD_PKLITE_NORMALIZED_MODULE_DECODER_V01";

        public byte[] Decode(IArenaSourceSession source, ArenaContentKey key)
        {
            source.VerifyStillValid();
            ReadOnlyMemory<byte> packed = source.Open(AcdAssetId).Memory;
            if (packed.Length != PackedAcdLength || !string.Equals(Sha256(packed.Span), PackedAcdSha256, StringComparison.Ordinal))
                throw new InvalidDataException("DIRECT_SOURCE_ACD_PACKED_IDENTITY_MISMATCH");
            byte[] module = PkliteExecutableUnpacker.Unpack(packed.Span, CompressedStartOffset).DecompressedBytes;
            if (module.Length != UnpackedAcdLength || !string.Equals(Sha256(module), UnpackedAcdSha256, StringComparison.Ordinal))
                throw new InvalidDataException("DIRECT_SOURCE_ACD_UNPACKED_IDENTITY_MISMATCH");
            return module;
        }

        public long MeasureBytes(byte[] content) => content.Length;

        private static string Sha256(ReadOnlySpan<byte> bytes)
        {
            return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        }
    }
}
