/*
 * Holds one binding route from a map texture frame to its derived PNG asset, with source and
 * output hashes, palette, expected size, and transparency and wrap modes.
 */
using System.Text.Json;
using TesArenaRemake.Foundation;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport;

/// <summary>
/// Record equality compares StableReferenceIds by array reference, not by its contents.
/// </summary>
internal sealed record ArenaExactRuntimeMapBindingRouteV01(
    string BindingId,
    string DescriptorCategory,
    string TextureIdentity,
    string OriginalFilename,
    int FrameIndex,
    string SourceManifestId,
    string SourceSha256,
    string DerivedPngSha256,
    string PaletteIdentity,
    string PngAssetPath,
    string AssetRouteSha256,
    int ExpectedWidth,
    int ExpectedHeight,
    string TransparencyMode,
    string WrapMode,
    string BindingDisposition,
    string[] StableReferenceIds);
