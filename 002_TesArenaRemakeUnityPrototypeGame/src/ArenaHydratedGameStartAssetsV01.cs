/*
 * Serves GameStart textures, raw byte blobs, JSON text and WAV audio either from Unity's Resources
 * folder, when the hydrated store is inactive, or from files on disk. In hydrated mode, a logical
 * key (asset root + "/" + a validated leaf name) is turned into a disk path by one of two routes.
 * When the direct source runtime is active, the path comes from the direct content request or
 * provider; otherwise it comes from the hydrated root resolver. Textures and clips are cached by
 * full path under one lock. Audio is decoded by a small PCM16 WAV parser instead of Unity's
 * importer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// Resolves accepted GameStart presentation content from either Unity's embedded dev assets or the
/// verified SHA-pinned root used by the real startup shell.  The game still uses the same loaders;
/// hydration changes only the authority root from Assets/Resources to the extracted manifest root.
/// </summary>
public static class ArenaHydratedGameStartAssetsV01
{
    /// <summary>
    /// Logical asset roots. Each is joined with "/" and a leaf name to form the key handed to the
    /// resolver or the direct content request; LoadAudioClip picks between the two audio roots by
    /// resource prefix.
    /// </summary>
    public const string ClassicUiAssetRoot = "GameStart/ClassicOriginal/Resources/ArenaClassicUI";
    public const string OriginalAudioAssetRoot = "GameStart/ClassicOriginal/Resources/ArenaOriginalAudio";
    public const string ClassicAudioAssetRoot = "GameStart/ClassicOriginal/Resources/ArenaClassicAudio";

    /// <summary>
    /// Guards TextureCache, AudioCache and classicUiTextures; LoadPngLocked expects its caller to
    /// already hold this lock.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Keyed by resolved file path with ordinal comparison; a cached null counts as a miss and is
    /// reloaded.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> TextureCache = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, AudioClip> AudioCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Memoized full classic UI set for hydrated mode; callers always get a copy of the array,
    /// never the field itself.
    /// </summary>
    private static Texture2D[] classicUiTextures;

    /// <summary>
    /// Embedded mode reloads from Resources on every call; hydrated mode builds the set once and
    /// reuses it.
    /// </summary>
    public static Texture2D[] LoadAllClassicUiTextures()
    {
        if (!ArenaRuntimeContentRootV01.HydratedStoreActive)
            return Resources.LoadAll<Texture2D>("ArenaClassicUI");
        lock (Sync)
        {
            if (classicUiTextures != null)
                return classicUiTextures.ToArray();
            // In direct mode this root is only used in the empty-set error message; the directory
            // listing below needs the hydrated root.
            var root = ArenaDirectSourceRuntimeV01.Active
                ? ArenaRuntimeContentRootV01.OnDemandCacheRoot
                : ArenaRuntimeContentRootV01.ResolveHydratedAsset(ClassicUiAssetRoot);
            // Direct mode keeps only group keys under the classic UI root that end in .png, maps
            // them to artifact paths and sorts those paths ordinally, so both branches return a
            // deterministic order.
            var paths = ArenaDirectSourceRuntimeV01.Active
                ? ArenaDirectContentRequestV01.RequireExactGroupAssetKeys("GAME_START/AUTHORITY")
                    .Where(key => key.StartsWith(ClassicUiAssetRoot + "/", StringComparison.Ordinal)
                        && key.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                    .Select(key => ArenaDirectContentRequestV01.RequireAsset(key).ArtifactPath).OrderBy(value => value, StringComparer.Ordinal)
                    .ToArray()
                : Directory.GetFiles(root, "*.png", SearchOption.TopDirectoryOnly).OrderBy(value => value, StringComparer.Ordinal).ToArray();
            // Throwing instead of caching an empty array leaves classicUiTextures null, so the
            // next call retries.
            if (paths.Length == 0)
                throw new InvalidDataException("HYDRATED_CLASSIC_UI_TEXTURES_EMPTY:" + root);
            // If one PNG fails to decode, the memo stays null, but textures decoded before it stay
            // in TextureCache.
            classicUiTextures = paths.Select(LoadPngLocked).ToArray();
            return classicUiTextures.ToArray();
        }
    }

    public static byte[] LoadClassicUiBytes(string sourceFileName)
    {
        var requested = RequireLeafName(sourceFileName);
        if (!ArenaRuntimeContentRootV01.HydratedStoreActive)
        {
            // Resources names carry no extension, so "PAL.bytes" is looked up as
            // "ArenaClassicUI/PAL"; [..^6] drops the six characters of ".bytes".
            var embeddedName = requested.EndsWith(".bytes", StringComparison.OrdinalIgnoreCase)
                ? requested[..^6]
                : requested;
            return Resources.Load<TextAsset>("ArenaClassicUI/" + embeddedName)?.bytes;
        }

        // The hydrated store keeps the extension, so "PAL" becomes "PAL.bytes"; a missing file
        // yields null rather than an exception.
        var logicalName = requested.EndsWith(".bytes", StringComparison.OrdinalIgnoreCase)
            ? requested
            : requested + ".bytes";
        var path = ResolveRequestedHydratedAsset(ClassicUiAssetRoot + "/" + logicalName);
        return File.Exists(path) ? File.ReadAllBytes(path) : null;
    }

    /// <summary>
    /// In embedded mode only embeddedResourceName is used and pngFileName is not validated; in
    /// hydrated mode ".png" is appended when absent.
    /// </summary>
    public static Texture2D LoadClassicUiTexture(string pngFileName, string embeddedResourceName)
    {
        if (!ArenaRuntimeContentRootV01.HydratedStoreActive)
            return Resources.Load<Texture2D>(embeddedResourceName);
        var requested = RequireLeafName(pngFileName);
        if (!requested.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            requested += ".png";
        var path = ResolveRequestedHydratedAsset(ClassicUiAssetRoot + "/" + requested);
        if (!File.Exists(path))
            return null;
        // Locked because LoadPngLocked reads and writes TextureCache.
        lock (Sync)
            return LoadPngLocked(path);
    }

    /// <summary>
    /// Returns every frame whose name, cut at "__texture", equals sourceName case-insensitively, so
    /// "TITLE2__texture0" is excluded from TITLE.
    /// </summary>
    public static Texture2D[] LoadClassicUiTextureFrames(string sourceName)
    {
        var requested = RequireLeafName(sourceName);
        if (!ArenaRuntimeContentRootV01.HydratedStoreActive)
        {
            // Development/test fallback uses the same embedded resources as the shipped
            // file source.  Exact names are checked before splitting so TITLE cannot
            // accidentally capture TITLE2.
            return Resources.LoadAll<Texture2D>("ArenaClassicUI")
                .Where(texture => string.Equals(SourceName(texture.name), requested, StringComparison.OrdinalIgnoreCase))
                .OrderBy(texture => texture.name, StringComparer.Ordinal)
                .ToArray();
        }

        lock (Sync)
        {
            var root = ArenaDirectSourceRuntimeV01.Active
                ? ArenaRuntimeContentRootV01.OnDemandCacheRoot
                : ArenaRuntimeContentRootV01.ResolveHydratedAsset(ClassicUiAssetRoot);
            // Only the directory route needs the root to exist; the direct route never enumerates
            // it.
            if (!ArenaDirectSourceRuntimeV01.Active && !Directory.Exists(root))
                throw new DirectoryNotFoundException("HYDRATED_CLASSIC_UI_ROOT_MISSING:" + root);
            // Source names are route keys, not a broad glob.  A directory search would reload
            // QUOTE with QUOTE_A/QUOTE_B and TITLE with TITLE2/TITLE3.  The split key also
            // distinguishes QUOTE_A in QUOTESPEC from the separate QUOTE splash.
            string[] paths;
            if (ArenaDirectSourceRuntimeV01.Active)
            {
                // Every route key must be non-empty, sit under the classic UI root, be a .png, map
                // back to exactly the requested source name and be unique; any violation rejects
                // the whole request. Provider order is kept as returned, with no sort.
                var keys = ArenaExactVisualContentProviderV01.RequireUiSourceFrames(requested);
                var expectedPrefix = ClassicUiAssetRoot + "/";
                if (keys.Count == 0
                    || keys.Any(key => !key.StartsWith(expectedPrefix, StringComparison.Ordinal)
                        || !key.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(SourceName(Path.GetFileNameWithoutExtension(key)), requested, StringComparison.OrdinalIgnoreCase))
                    || keys.Distinct(StringComparer.Ordinal).Count() != keys.Count)
                    throw new InvalidDataException("DIRECT_CLASSIC_UI_ROUTE_KEYS_INVALID:" + requested);
                paths = keys.Select(key => ArenaDirectContentRequestV01.RequireAsset(key).ArtifactPath).ToArray();
            }
            else
            {
                // Ordinal path sort fixes frame order, e.g. QUOTE_A__texture0 before
                // QUOTE_A__texture1.
                paths = Directory.GetFiles(root, "*.png", SearchOption.TopDirectoryOnly)
                    .Where(path => string.Equals(SourceName(Path.GetFileNameWithoutExtension(path)), requested, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(path => path, StringComparer.Ordinal)
                    .ToArray();
            }
            if (paths.Length == 0)
                throw new FileNotFoundException("HYDRATED_CLASSIC_UI_SOURCE_MISSING:" + requested, root);
            // Existence of every frame is checked before any is decoded, so a missing frame fails
            // the call without creating textures for it.
            var missing = paths.FirstOrDefault(path => !File.Exists(path));
            if (missing != null)
                throw new FileNotFoundException("HYDRATED_CLASSIC_UI_ROUTE_ASSET_MISSING:" + requested, missing);
            return paths.Select(LoadPngLocked).ToArray();
        }
    }

    /// <summary>
    /// Branches on the direct runtime rather than the hydrated flag. The non-direct path loads the
    /// whole frame set and indexes it, so frameIndex 3 of a 3-frame source throws. The direct path
    /// requests a one-entry window at frameIndex.
    /// </summary>
    public static Texture2D LoadClassicUiTextureFrame(string sourceName, int frameIndex)
    {
        var requested = RequireLeafName(sourceName);
        if (frameIndex < 0)
            throw new ArgumentOutOfRangeException(nameof(frameIndex));
        if (!ArenaDirectSourceRuntimeV01.Active)
        {
            var frames = LoadClassicUiTextureFrames(requested);
            if (frameIndex >= frames.Length)
                throw new ArgumentOutOfRangeException(nameof(frameIndex));
            return frames[frameIndex];
        }
        var results = ArenaExactVisualContentProviderV01
            .RequireUiSourceFrameWindow(requested, frameIndex, 0);
        // The window request (third argument 0) must yield exactly one artifact; anything else is
        // treated as invalid content.
        if (results.Count != 1)
            throw new InvalidDataException("DIRECT_UI_SINGLE_FRAME_REQUIRED:"
                + requested + ":" + frameIndex);
        lock (Sync)
            return LoadPngLocked(results[0].ArtifactPath);
    }

    public static TextAsset LoadJsonTextAsset(string embeddedResourceName, string relativeAssetPath)
    {
        if (!ArenaRuntimeContentRootV01.HydratedStoreActive)
            return Resources.Load<TextAsset>(embeddedResourceName);
        var path = ResolveRequestedHydratedAsset(relativeAssetPath);
        // A new, uncached TextAsset is built from the file text on each call; a missing file gives
        // null.
        return File.Exists(path) ? new TextAsset(File.ReadAllText(path)) : null;
    }

    /// <summary>
    /// Discards the materializing flag, so a null here cannot be told apart from a missing clip.
    /// </summary>
    public static AudioClip LoadAudioClip(string resourceName) => LoadAudioClip(resourceName, out _);

    /// <summary>
    /// Returns null while a Direct-only audio hot family is materializing.  This keeps
    /// menus/cinema/DEMO audible without letting Unity request all original music.
    /// </summary>
    public static AudioClip LoadAudioClip(string resourceName, out bool materializing)
    {
        // Reset first so every return other than the materializing one reports false.
        materializing = false;
        if (!ArenaRuntimeContentRootV01.HydratedStoreActive)
            return Resources.Load<AudioClip>(resourceName);

        // Backslashes are normalized, so "ArenaClassicAudio\NAME" routes like
        // "ArenaClassicAudio/NAME" and becomes "…/ArenaClassicAudio/NAME.wav".
        var normalized = resourceName.Replace('\\', '/');
        string root;
        string name;
        if (normalized.StartsWith("ArenaOriginalAudio/", StringComparison.Ordinal))
        {
            root = OriginalAudioAssetRoot;
            name = normalized["ArenaOriginalAudio/".Length..];
        }
        else if (normalized.StartsWith("ArenaClassicAudio/", StringComparison.Ordinal))
        {
            root = ClassicAudioAssetRoot;
            name = normalized["ArenaClassicAudio/".Length..];
        }
        else
        {
            throw new InvalidDataException("HYDRATED_AUDIO_RESOURCE_UNSUPPORTED:" + resourceName);
        }
        // The remainder after the prefix must be a single leaf: "ArenaOriginalAudio/a/b" leaves
        // "a/b" and is rejected.
        name = RequireLeafName(name);
        if (!name.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
            name += ".wav";
        var logicalAsset = root + "/" + name;
        // In direct mode the path starts empty. Only original audio goes through the decoded-asset
        // provider; direct classic audio fails the File.Exists check below and is resolved through
        // the direct content request.
        var path = ArenaDirectSourceRuntimeV01.Active
            ? string.Empty
            : ArenaRuntimeContentRootV01.ResolveHydratedAsset(logicalAsset);
        if (ArenaDirectSourceRuntimeV01.Active && root == OriginalAudioAssetRoot)
        {
            if (!ArenaRuntimeAudioContentProviderV01.TryGetDecodedAsset(logicalAsset, out path))
            {
                // Do not consume a missing source as Unity silence.  The audio
                // materializer installs the clip when this returns true.
                materializing = true;
                return null;
            }
        }
        else if (!File.Exists(path))
        {
            // Reached in non-direct mode when the first resolved path is absent, and in direct
            // mode for classic audio.
            path = ResolveRequestedHydratedAsset(logicalAsset);
        }
        // A still-missing file returns null with materializing false.
        if (!File.Exists(path))
            return null;
        lock (Sync)
        {
            // Cached per resolved path, so the same file is decoded once.
            if (AudioCache.TryGetValue(path, out var cached) && cached != null)
                return cached;
            var clip = DecodePcm16Wav(path);
            AudioCache[path] = clip;
            return clip;
        }
    }

    /// <summary>
    /// Caller must hold Sync. The 2x2 size is a placeholder that LoadImage replaces with the
    /// decoded dimensions. Point filtering and clamping sample pixels without interpolation or edge
    /// wrap. markNonReadable drops the CPU-side copy after upload. A failed decode throws before
    /// caching.
    /// </summary>
    private static Texture2D LoadPngLocked(string path)
    {
        if (TextureCache.TryGetValue(path, out var cached) && cached != null)
            return cached;
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: false)
        {
            name = Path.GetFileNameWithoutExtension(path),
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp,
            anisoLevel = 0,
            hideFlags = HideFlags.DontSave,
        };
        if (!texture.LoadImage(File.ReadAllBytes(path), markNonReadable: true))
            throw new InvalidDataException("HYDRATED_PNG_DECODE_FAILED:" + path);
        TextureCache[path] = texture;
        return texture;
    }

    /// <summary>
    /// Single choice point between the direct content request and the hydrated root resolver for a
    /// logical key.
    /// </summary>
    private static string ResolveRequestedHydratedAsset(string relativeToAssets)
        => ArenaDirectSourceRuntimeV01.Active
            ? ArenaDirectContentRequestV01.RequireAsset(relativeToAssets).ArtifactPath
            : ArenaRuntimeContentRootV01.ResolveHydratedAsset(relativeToAssets);

    private static bool IsCinematicSource(string sourceName)
        => sourceName.StartsWith("INTRO", StringComparison.OrdinalIgnoreCase)
           || sourceName.StartsWith("SCROLL", StringComparison.OrdinalIgnoreCase)
           || sourceName.StartsWith("VISION", StringComparison.OrdinalIgnoreCase)
           || sourceName is "TITLE" or "QUOTE" or "AFLC2" or "CHAOSVSN" or "END01"
               or "END02" or "JAGAR" or "JAGARDTH" or "JAGRSHLD" or "KING" or "MORPH"
               or "NUJAGDTH" or "NUKING" or "STAFF" or "WALK" or "WARHAFT";

    /// <summary>
    /// Cuts at the first "__texture", case-insensitive: "QUOTE_A__texture0" → "QUOTE_A", while a
    /// name without the marker is returned whole.
    /// </summary>
    private static string SourceName(string textureName)
    {
        var marker = textureName.IndexOf("__texture", StringComparison.OrdinalIgnoreCase);
        return marker < 0 ? textureName : textureName[..marker];
    }

    /// <summary>
    /// Walks RIFF chunks from byte 12, after "RIFF", the total size and "WAVE". Each chunk has a
    /// 4-byte id and a little-endian size, and its payload is padded to even length. fmt fields are
    /// read at offsets 0, 2, 4 and 14. A later fmt overwrites an earlier one, but only the first
    /// data chunk is kept.
    /// </summary>
    private static AudioClip DecodePcm16Wav(string path)
    {
        byte[] bytes = File.ReadAllBytes(path);
        if (bytes.Length < 44 || FourCc(bytes, 0) != "RIFF" || FourCc(bytes, 8) != "WAVE")
            throw new InvalidDataException("HYDRATED_WAV_HEADER_INVALID:" + path);
        int channels = 0;
        int sampleRate = 0;
        int audioFormat = 0;
        int bitsPerSample = 0;
        int dataOffset = -1;
        int dataLength = 0;
        int offset = 12;
        while (offset + 8 <= bytes.Length)
        {
            string id = FourCc(bytes, offset);
            uint unsignedSize = ReadUInt32(bytes, offset + 4);
            // Sizes above int.MaxValue are rejected before the cast. The truncation test subtracts
            // instead of adding, so payload + size cannot overflow.
            if (unsignedSize > int.MaxValue)
                throw new InvalidDataException("HYDRATED_WAV_CHUNK_TOO_LARGE:" + path);
            int size = (int)unsignedSize;
            int payload = offset + 8;
            if (payload > bytes.Length || size > bytes.Length - payload)
                throw new InvalidDataException("HYDRATED_WAV_CHUNK_TRUNCATED:" + path + ":" + id);
            if (id == "fmt ")
            {
                if (size < 16)
                    throw new InvalidDataException("HYDRATED_WAV_FORMAT_TRUNCATED:" + path);
                audioFormat = ReadUInt16(bytes, payload);
                channels = ReadUInt16(bytes, payload + 2);
                sampleRate = checked((int)ReadUInt32(bytes, payload + 4));
                bitsPerSample = ReadUInt16(bytes, payload + 14);
            }
            else if (id == "data" && dataOffset < 0)
            {
                dataOffset = payload;
                dataLength = size;
            }
            // Odd chunks carry one pad byte: size 7 advances 8.
            int advance = checked(size + (size & 1));
            offset = checked(payload + advance);
        }
        // Accepts only integer PCM (format 1), mono or stereo, 16-bit, with a non-empty data
        // chunk.
        if (audioFormat != 1 || channels < 1 || channels > 2 || sampleRate <= 0
            || bitsPerSample != 16 || dataOffset < 0 || dataLength <= 0)
            throw new InvalidDataException("HYDRATED_WAV_PCM16_FORMAT_INVALID:" + path);
        // Stereo frames are 4 bytes, so a 10-byte stereo data chunk is rejected.
        int bytesPerFrame = checked(channels * 2);
        if (dataLength % bytesPerFrame != 0)
            throw new InvalidDataException("HYDRATED_WAV_SAMPLE_ALIGNMENT_INVALID:" + path);
        // Per-channel sample count: 4000 bytes of stereo gives 1000 samples and 2000 interleaved
        // floats.
        int samples = dataLength / bytesPerFrame;
        float[] pcm = new float[dataLength / 2];
        for (int index = 0, source = dataOffset; index < pcm.Length; index++, source += 2)
            pcm[index] = unchecked((short)ReadUInt16(bytes, source)) / 32768f;
        var clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), samples, channels,
            sampleRate, false);
        if (!clip.SetData(pcm, 0))
            throw new InvalidDataException("HYDRATED_WAV_AUDIOCLIP_SETDATA_FAILED:" + path);
        clip.hideFlags = HideFlags.DontSave;
        return clip;
    }

    /// <summary>
    /// Rejects null or blank names, "." and "..", any '/' or '\\', and rooted paths, so a name
    /// cannot leave its asset root.
    /// </summary>
    private static string RequireLeafName(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value is "." or ".."
            || value.IndexOfAny(new[] { '/', '\\' }) >= 0
            || Path.IsPathRooted(value))
            throw new InvalidDataException("HYDRATED_ASSET_LEAF_INVALID:" + value);
        return value;
    }

    /// <summary>
    /// Maps each byte straight to a char, for comparison with ASCII chunk ids.
    /// </summary>
    private static string FourCc(byte[] source, int offset)
        => new(new[]
        {
            unchecked((char)source[offset]), unchecked((char)source[offset + 1]),
            unchecked((char)source[offset + 2]), unchecked((char)source[offset + 3]),
        });
    private static int ReadUInt16(byte[] source, int offset)
        => source[offset] | (source[offset + 1] << 8);
    /// <summary>
    /// Shifts are done on uint, so a top byte of 0x80 or above gives a large unsigned value instead
    /// of a negative one.
    /// </summary>
    private static uint ReadUInt32(byte[] source, int offset)
        => source[offset] | ((uint)source[offset + 1] << 8)
           | ((uint)source[offset + 2] << 16) | ((uint)source[offset + 3] << 24);
}
