/*
 * Resolves runtime map products from a provider, preferring a saved per-map state whenever the
 * world holds one and the provider can take it, and checks which palace source file a palace
 * interior package was built from. Require and RequireMatching both fall back to a plain lookup by
 * map id when the provider has no persistence support.
 */
using System;
using System.IO;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.Foundation;

public static class ArenaRuntimeMapPersistenceV01
{
    public const string PalaceMapFamily = "LOCATION_OWNED_PALACE_INTERIOR";

    public static bool IsPalaceSourceName(string name)
        => name == "PALACE1.MIF" || name == "PALACE2.MIF" || name == "PALACE3.MIF"
           || name == "TOWNPAL1.MIF" || name == "TOWNPAL2.MIF" || name == "TOWNPAL3.MIF"
           || name == "VILPAL1.MIF" || name == "VILPAL2.MIF" || name == "VILPAL3.MIF";

    public static (string Name, string Sha256) PalaceSourceBinding(
        ArenaNormalizedMapPackage package)
    {
        // Packages of any other family yield an empty name and hash instead of an error.
        if (package.Identity.MapFamily != PalaceMapFamily)
        {
            return ("", "");
        }

        // Single throws unless exactly one record has the PRIMARY_MAP role.
        ArenaNormalizedSourceRecord primary = package.SourceRecords.Single(
            value => value.Role == "PRIMARY_MAP");
        // Keeps the text after the last '#' or '/', so "data/x#palace1.mif" gives "PALACE1.MIF";
        // with neither character, both searches return -1 and the whole id is used.
        string sourceName = primary.SourceId[(Math.Max(
                primary.SourceId.LastIndexOf('#'), primary.SourceId.LastIndexOf('/')) + 1)..]
            .ToUpperInvariant();
        if (!IsPalaceSourceName(sourceName)
            || primary.SourceId != package.Provenance.PrimarySource
            || primary.Sha256 != package.Provenance.PrimarySha256)
        {
            throw new InvalidDataException("PALACE_PACKAGE_PRIMARY_SOURCE_INVALID");
        }

        return (sourceName, primary.Sha256);
    }

    public static ArenaRuntimeMapProductV01 Require(IArenaRuntimeMapProviderV01 provider,
        string mapId, ArenaWorldRuntimeStateV01? world)
    {
        // A saved state is used only when the world has an entry for this id and the provider is
        // persistent; otherwise the saved state is ignored and a fresh map is required.
        if (world is not null && world.Maps.TryGetValue(mapId, out ArenaPersistentMapStateV01? saved)
            && provider is IArenaPersistentRuntimeMapProviderV01 persistent)
        {
            return persistent.Require(mapId, saved);
        }

        return provider.Require(mapId);
    }

    public static ArenaRuntimeMapProductV01 RequireMatching(
        IArenaRuntimeMapProviderV01 provider, ArenaRuntimeMapProductV01 product)
        => provider is IArenaPersistentRuntimeMapProviderV01 persistent
            ? persistent.RequireMatching(product)
            : provider.Require(product.MapId);
}
