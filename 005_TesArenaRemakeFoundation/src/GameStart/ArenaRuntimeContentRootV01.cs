using System;
using System.IO;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// Where runtime content is read from. With no store active the game reads Unity's own
/// Resources and StreamingAssets. A launcher-prepared direct-source launch activates the
/// user-local on-demand cache as the store (HydratedStoreRoot and OnDemandCacheRoot are then the
/// same folder, and content is requested through the direct-source runtime). A hydrated store
/// holds its files under Hydrated/Assets, StreamingAssets included.
/// </summary>
public static class ArenaRuntimeContentRootV01
{
    private static readonly object Sync = new();

    public static bool HydratedStoreActive { get; private set; }

    public static string HydratedStoreRoot { get; private set; } = string.Empty;

    public static string OnDemandCacheRoot { get; private set; } = string.Empty;

    /// <summary>
    /// Called by the direct-source gate after it has verified the cache belongs to this launch.
    /// </summary>
    public static void ActivateOnDemandCache(string cacheRoot)
    {
        if (string.IsNullOrWhiteSpace(cacheRoot))
            throw new ArgumentException("On-demand cache root is required.", nameof(cacheRoot));
        var root = Path.GetFullPath(cacheRoot);
        lock (Sync)
        {
            HydratedStoreRoot = root;
            OnDemandCacheRoot = root;
            HydratedStoreActive = true;
        }
    }

    /// <summary>
    /// A path relative to the store's Assets folder ("ArenaClassicUI/X.png"), kept inside it.
    /// </summary>
    public static string ResolveHydratedAsset(string relativeToAssets)
    {
        if (!HydratedStoreActive)
            throw new InvalidOperationException("HYDRATED_RUNTIME_CONTENT_STORE_NOT_ACTIVE");
        return ResolveOwnedPath(ResolveOwnedPath(HydratedStoreRoot, "Hydrated/Assets"), relativeToAssets);
    }

    /// <summary>
    /// The hydrated store's StreamingAssets while one is active; otherwise (no store, or the
    /// on-demand cache, which has none) Unity's own StreamingAssets folder as given.
    /// </summary>
    public static string ResolveStreamingAssets(string streamingAssetsPath)
    {
        if (HydratedStoreActive && OnDemandCacheRoot.Length == 0)
            return ResolveOwnedPath(HydratedStoreRoot, "Hydrated/Assets/StreamingAssets");
        return streamingAssetsPath;
    }

    /// <summary>
    /// Resolves a '/'-separated relative path under root. A rooted path, or one that leaves root
    /// after normalisation (for example "../x"), is refused.
    /// </summary>
    public static string ResolveOwnedPath(string root, string relative)
    {
        if (string.IsNullOrWhiteSpace(root))
            throw new InvalidDataException("RUNTIME_CONTENT_ROOT_REQUIRED");
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative))
            throw new InvalidDataException("RUNTIME_CONTENT_PATH_ROOTED_OR_EMPTY:" + relative);
        var rootPath = Path.GetFullPath(root).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var path = Path.GetFullPath(Path.Combine(
            rootPath,
            relative.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar)));
        // The root ends in a separator, so a sibling such as "AssetsX" is not inside "Assets".
        if (!path.StartsWith(rootPath, StringComparison.Ordinal))
            throw new InvalidDataException("RUNTIME_CONTENT_PATH_ESCAPE:" + relative);
        return path;
    }
}
