using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// Requests for content the direct-source runtime has materialized into the on-demand cache of
/// this launch. Every request requires the verified start (the boot guard) and an active direct
/// source; paths stay inside the cache. Assets are files under the cache's Hydrated/Assets folder
/// by key; a group lists its keys one per line in Hydrated/Groups/GROUP.keys; a map's package
/// store is Hydrated/Maps with the catalog Hydrated/Maps/MAPID.catalog.json (plain choices for
/// the Groups and Maps layout; the Assets folder is the one ResolveHydratedAsset names).
/// </summary>
public static class ArenaDirectContentRequestV01
{
    public static ArenaDirectContentArtifactV01 RequireAsset(string key)
    {
        RequireDirectRuntime();
        if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("Asset key is required.", nameof(key));
        string normalized = key.Replace('\\', '/');
        string path = ArenaRuntimeContentRootV01.ResolveHydratedAsset(normalized);
        if (!File.Exists(path)) throw new FileNotFoundException("DIRECT_CONTENT_ASSET_UNAVAILABLE:" + normalized, path);
        return new ArenaDirectContentArtifactV01(normalized, path);
    }

    public static IReadOnlyList<string> RequireExactGroupAssetKeys(string group)
    {
        RequireDirectRuntime();
        if (string.IsNullOrWhiteSpace(group)) throw new ArgumentException("Group is required.", nameof(group));
        string path = ArenaRuntimeContentRootV01.ResolveOwnedPath(ArenaRuntimeContentRootV01.OnDemandCacheRoot, "Hydrated/Groups/" + group + ".keys");
        if (!File.Exists(path)) throw new FileNotFoundException("DIRECT_CONTENT_GROUP_UNAVAILABLE:" + group, path);
        string[] keys = File.ReadAllLines(path).Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
        if (keys.Length == 0 || keys.Distinct(StringComparer.Ordinal).Count() != keys.Length)
            throw new InvalidDataException("DIRECT_CONTENT_GROUP_INVALID:" + group);
        return keys;
    }

    /// <summary>The keys of a population authority folder group, e.g. "POPULATION_FOLDER/NPCS/FIXED/KING".</summary>
    public static IReadOnlyList<string> RequireExactGroupAuthorityAssetKeys(string group)
    {
        return RequireExactGroupAssetKeys(group);
    }

    public static ArenaDirectMapContentV01 RequireMap(string mapId)
    {
        RequireDirectRuntime();
        if (string.IsNullOrWhiteSpace(mapId)) throw new ArgumentException("Map id is required.", nameof(mapId));
        string storeRoot = ArenaRuntimeContentRootV01.ResolveOwnedPath(ArenaRuntimeContentRootV01.OnDemandCacheRoot, "Hydrated/Maps");
        string safeName = string.Concat(mapId.Select(value => char.IsLetterOrDigit(value) || value == '-' || value == '_' ? value : '_'));
        string catalog = ArenaRuntimeContentRootV01.ResolveOwnedPath(storeRoot, safeName + ".catalog.json");
        if (!File.Exists(catalog)) throw new FileNotFoundException("DIRECT_CONTENT_MAP_UNAVAILABLE:" + mapId, catalog);
        return new ArenaDirectMapContentV01(mapId, storeRoot, catalog);
    }

    private static void RequireDirectRuntime()
    {
        ArenaPublicRuntimeBootGuardV01.RequireReady();
        if (!ArenaDirectSourceRuntimeV01.Active) throw new InvalidOperationException("DIRECT_SOURCE_RUNTIME_NOT_ACTIVE");
        if (string.IsNullOrEmpty(ArenaRuntimeContentRootV01.OnDemandCacheRoot))
            throw new InvalidOperationException("DIRECT_CONTENT_CACHE_NOT_ACTIVE");
    }
}
