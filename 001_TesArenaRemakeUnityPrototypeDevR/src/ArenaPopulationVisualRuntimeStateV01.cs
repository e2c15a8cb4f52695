/*
 * Describes sprite visuals for population objects and caches Unity textures built from the active
 * source session's visual products. Geometry helpers convert pixel size to world units at 128 px
 * per unit times WorldScale, and animated heights are scaled further. The cache is keyed by
 * normalized asset key and wrap mode. Whenever the active runtime content service changes, every
 * texture it owns is destroyed and the maps are cleared, so textures do not outlive their session.
 * Load and TryLoadIndexZeroCutout both validate products, reorder rows bottom-first and pick
 * filtering from the file name.
 */
#nullable disable
#pragma warning disable 0169,0649
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Security.Cryptography;
using System.Collections.Generic;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport;

public static class ArenaPopulationVisualGeometryV01
{
    public const float SourceAnimatedVerticalScale = 0.78125f;
    public static float Width(Texture2D texture, ArenaPopulationVisualBindingV01 visual) { return texture.width / 128f * visual.WorldScale; }
    /// <summary>
    /// E.g. a 128 px tall frame at WorldScale 1 gives 1 × 0.78125 = 0.78125 world units.
    /// </summary>
    public static float AnimatedHeight(Texture2D texture, ArenaPopulationVisualBindingV01 visual) { return texture.height / 128f * visual.WorldScale * SourceAnimatedVerticalScale; }
    public static float AnimatedVerticalOffset(float value) { return value * SourceAnimatedVerticalScale; }
}

[Serializable]
public sealed class ArenaPopulationVisualBindingV01
{
    public string StableVisualId = "", SourcePrefix = "", SourceAssetId = "", PresentationKind = "DIRECTIONAL_ACTOR", FramePlayback = "SOURCE_STATE_BOUND";
    public Texture2D[] Direction1 = Array.Empty<Texture2D>(), Direction2 = Array.Empty<Texture2D>(), Direction3 = Array.Empty<Texture2D>(), Direction4 = Array.Empty<Texture2D>(), Direction5 = Array.Empty<Texture2D>(), Direction6 = Array.Empty<Texture2D>();
    public Material BaseMaterial; public float WorldScale = 1f; public string Pivot = "BOTTOM_CENTER", Transparency = "INDEX_0_BINARY_CUTOUT", Lighting = "DISTANCE_LIT_CUTOUT";
    /// <summary>
    /// Valid file directions are 1 to 6; any other value falls back to Direction1.
    /// </summary>
    public Texture2D[] Direction(int fileDirection) => fileDirection switch { 1 => Direction1, 2 => Direction2, 3 => Direction3, 4 => Direction4, 5 => Direction5, 6 => Direction6, _ => Direction1 };
}

[Serializable]
public sealed class ArenaHumanoidPresentationComponentBindingV01
{
    public ArenaPopulationVisualBindingV01 Visual;
    public int SourceXOffset, SourceYOffset;
}

[Serializable]
public sealed class ArenaHumanoidPresentationRuntimeBindingV01
{
    public string ResolverId = "", SourceAttackAction = "", AuthorityStatus = "";
    public ArenaHumanoidPresentationComponentBindingV01[] WalkDirections = Array.Empty<ArenaHumanoidPresentationComponentBindingV01>();
    public ArenaHumanoidPresentationComponentBindingV01 AttackBody, AttackWeaponOverlay, ShieldOverlay;
    public ArenaPopulationVisualBindingV01 DeathBody;
    /// <summary>
    /// Requires exactly five walk directions and returns the first one; any other count throws.
    /// </summary>
    public ArenaHumanoidPresentationComponentBindingV01 Anchor => WalkDirections.Length == 5 ? WalkDirections[0] : throw new InvalidOperationException("Humanoid presentation requires five walking directions.");
}

internal static class ArenaSourcePresentationTextureCacheV01
{
    static readonly Dictionary<(string Key, TextureWrapMode Wrap), Texture2D> Textures = new();
    static readonly Dictionary<(string Key, TextureWrapMode Wrap), Texture2D> IndexZeroCutouts = new();
    /// <summary>
    /// Maps a texture's instance id back to its cache key, so TryLoadIndexZeroCutout can re-request
    /// the source product for a cached texture.
    /// </summary>
    static readonly Dictionary<int, (string Key, TextureWrapMode Wrap)> TextureKeys = new();
    static object? sourceOwner;
    public static Texture2D[] Load(IReadOnlyList<string> assetKeys, TextureWrapMode wrap)
    {
        if (assetKeys == null) throw new ArgumentNullException(nameof(assetKeys));
        if (!ArenaDirectSourceRuntimeV01.Active) throw new InvalidOperationException("SOURCE_PRESENTATION_SESSION_REQUIRED");
        var owner = ArenaDirectSourceRuntimeV01.RuntimeContentService;
        // A different content service means a new session, so all cached textures and cutouts are
        // destroyed before anything is loaded.
        if (!ReferenceEquals(sourceOwner, owner))
        {
            foreach (var texture in Textures.Values) DestroyOwned(texture);
            foreach (var cutout in IndexZeroCutouts.Values) DestroyOwned(cutout);
            Textures.Clear(); IndexZeroCutouts.Clear(); TextureKeys.Clear(); sourceOwner = owner;
        }
        // Keys are compared in normalized form; e.g. "Foo\Bar.IMG" becomes "foo/bar.img". Missing
        // keys are de-duplicated, and entries whose texture was destroyed are loaded again.
        var normalized = assetKeys.Select(key => key.Replace('\\', '/').ToLowerInvariant()).ToArray();
        var missing = normalized.Where(key => !Textures.TryGetValue((key, wrap), out var resident) || resident == null).Distinct(StringComparer.Ordinal).ToArray();
        if (missing.Length > 0)
        {
            var products = ArenaRuntimeVisualContentProviderV01.RequireActiveVisualProducts(missing);
            // The provider must return one product per missing key, in the same order, because the
            // checks below compare products to keys by index.
            if (products.Count != missing.Length) throw new InvalidDataException("SOURCE_PRESENTATION_BATCH_COUNT_MISMATCH");
            var created = new List<(string, Texture2D)>(products.Count);
            try
            {
                for (var index = 0; index < products.Count; index++)
                {
                    var product = products[index];
                    // A product must have positive size, a byte length of width × height × 4
                    // (computed as long), a matching key in any letter case and the current
                    // session identity.
                    if (product.Width <= 0 || product.Height <= 0 || product.Rgba32.Length != (long)product.Width * product.Height * 4L || !string.Equals(product.AssetKey, missing[index], StringComparison.OrdinalIgnoreCase) || !string.Equals(product.SourceSessionIdentity, ArenaDirectSourceRuntimeV01.SourceSessionIdentity, StringComparison.Ordinal)) throw new InvalidDataException("SOURCE_PRESENTATION_PRODUCT_INVALID");
                    var pixels = BuildBottomFirstRgba(product, false);
                    var stableFixedSurface = RequiresStableFixedSurfaceSampling(product.AssetKey);
                    // Mipmaps are created only for stable fixed surfaces.
                    var texture = new Texture2D(product.Width, product.Height, TextureFormat.RGBA32, stableFixedSurface) { name = Path.GetFileNameWithoutExtension(product.AssetKey), filterMode = FilterModeForSurface(product.AssetKey), wrapMode = wrap, anisoLevel = AnisotropyForSurface(product.AssetKey), hideFlags = HideFlags.DontSave };
                    created.Add((missing[index], texture));
                    // With mipmaps the pixels go into level 0 through SetPixelData; otherwise the
                    // raw buffer fills the texture directly.
                    if (stableFixedSurface) texture.SetPixelData(pixels, 0, 0); else texture.LoadRawTextureData(pixels);
                    // Mipmaps are regenerated only when they exist, and the CPU copy is released,
                    // so cached textures cannot be read back.
                    texture.Apply(stableFixedSurface, makeNoLongerReadable: true);
                }
            }
            catch { foreach (var (_, texture) in created) DestroyOwned(texture); throw; }
            foreach (var (key, texture) in created)
            {
                Textures[(key, wrap)] = texture; TextureKeys[texture.GetInstanceID()] = (key, wrap);
            }
        }
        // Returns one texture per requested key in input order, duplicates included.
        return normalized.Select(key => Textures[(key, wrap)]).ToArray();
    }
    public static bool TryLoadIndexZeroCutout(Texture2D? source, string name, out Texture2D? cutout)
    {
        cutout = null;
        // Returns false instead of throwing when the texture is not from this cache or belongs to
        // a session that has ended.
        if (source == null || !ArenaDirectSourceRuntimeV01.Active || !ReferenceEquals(sourceOwner, ArenaDirectSourceRuntimeV01.RuntimeContentService) || !TextureKeys.TryGetValue(source.GetInstanceID(), out var key)) return false;
        if (IndexZeroCutouts.TryGetValue(key, out cutout) && cutout != null) return true;
        var products = ArenaRuntimeVisualContentProviderV01.RequireActiveVisualProducts(new[] { key.Key });
        if (products.Count != 1) throw new InvalidDataException("SOURCE_CUTOUT_PRODUCT_COUNT_MISMATCH");
        var product = products[0];
        if (product.Width <= 0 || product.Height <= 0 || product.Rgba32.Length != (long)product.Width * product.Height * 4L || !string.Equals(product.AssetKey, key.Key, StringComparison.OrdinalIgnoreCase) || !string.Equals(product.SourceSessionIdentity, ArenaDirectSourceRuntimeV01.SourceSessionIdentity, StringComparison.Ordinal)) throw new InvalidDataException("SOURCE_CUTOUT_PRODUCT_INVALID");
        // The cutout is rebuilt from fresh product bytes because the cached texture was made
        // unreadable.
        var pixels = BuildBottomFirstRgba(product, true);
        var stableFixedSurface = RequiresStableFixedSurfaceSampling(key.Key);
        cutout = new Texture2D(product.Width, product.Height, TextureFormat.RGBA32, stableFixedSurface) { name = name, filterMode = FilterModeForSurface(key.Key), wrapMode = key.Wrap, anisoLevel = AnisotropyForSurface(key.Key), hideFlags = HideFlags.DontSave };
        if (stableFixedSurface) cutout.SetPixelData(pixels, 0, 0); else cutout.LoadRawTextureData(pixels);
        cutout.Apply(stableFixedSurface, makeNoLongerReadable: true);
        IndexZeroCutouts.Add(key, cutout);
        return true;
    }
    internal static bool RequiresStableFixedSurfaceSampling(string assetKey)
    {
        var file = Path.GetFileNameWithoutExtension(assetKey).ToUpperInvariant();
        // File names containing DOOR or GATE, or starting with one of the sign prefixes, get
        // stable sampling.
        return file.Contains("DOOR", StringComparison.Ordinal) || file.Contains("GATE", StringComparison.Ordinal) || RequiresCrispSignSampling(assetKey);
    }
    static bool RequiresCrispSignSampling(string assetKey)
    {
        var file = Path.GetFileNameWithoutExtension(assetKey).ToUpperInvariant();
        return file.StartsWith("T_TEQ_", StringComparison.Ordinal) || file.StartsWith("T_TMU_", StringComparison.Ordinal) ||
            file.StartsWith("TEQ_", StringComparison.Ordinal) || file.StartsWith("TEQD_", StringComparison.Ordinal) ||
            file.StartsWith("TMU_", StringComparison.Ordinal) || file.StartsWith("TMUD_", StringComparison.Ordinal);
    }
    /// <summary>
    /// Door and gate surfaces use trilinear filtering. Sign surfaces have mipmaps but still use
    /// point filtering, like all other surfaces.
    /// </summary>
    internal static FilterMode FilterModeForSurface(string assetKey) => RequiresStableFixedSurfaceSampling(assetKey) && !RequiresCrispSignSampling(assetKey) ? FilterMode.Trilinear : FilterMode.Point;
    /// <summary>
    /// Anisotropy 2 is used only with trilinear filtering and is 0 otherwise.
    /// </summary>
    internal static int AnisotropyForSurface(string assetKey) => FilterModeForSurface(assetKey) == FilterMode.Trilinear ? 2 : 0;
    static byte[] BuildBottomFirstRgba(ArenaRuntimeVisualProductV01 product, bool indexZeroCutout)
    {
        var rowBytes = checked(product.Width * 4);
        var result = new byte[product.Rgba32.Length];
        // Source row y moves to row Height-1-y, because Unity textures start from the bottom row;
        // e.g. with height 4, row 0 lands in row 3.
        for (var y = 0; y < product.Height; y++) Buffer.BlockCopy(product.Rgba32, y * rowBytes, result, (product.Height - 1 - y) * rowBytes, rowBytes);
        if (indexZeroCutout) ApplyIndexZeroAlpha(result);
        return result;
    }
    internal static void ApplyIndexZeroAlpha(byte[] rgba32)
    {
        if (rgba32 == null || rgba32.Length % 4 != 0) throw new ArgumentException("RGBA32 byte length is required.", nameof(rgba32));
        // Any pixel whose red, green and blue are all zero gets alpha 0; every other pixel keeps
        // its alpha.
        for (var pixel = 0; pixel < rgba32.Length; pixel += 4)
            if (rgba32[pixel] == 0 && rgba32[pixel + 1] == 0 && rgba32[pixel + 2] == 0) rgba32[pixel + 3] = 0;
    }
    static void DestroyOwned(Texture2D? texture)
    {
        if (texture == null) return;
        // Destroy is used in play mode and DestroyImmediate in edit mode.
        if (Application.isPlaying) UnityEngine.Object.Destroy(texture);
        else UnityEngine.Object.DestroyImmediate(texture);
    }
}
