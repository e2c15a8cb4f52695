/*
 * Routes runtime map requests to exactly one of several child providers, and fails when no
 * provider, or more than one, claims a map id. Each call asks every provider's CanProvide afresh,
 * so ownership is decided per request. The persistent-state overload forwards to the owner's
 * persistent Require when the owner implements that interface, and otherwise drops the state.
 * RequireMatching hands the single owner and the product to ArenaRuntimeMapPersistenceV01.
 */
using System;
using System.IO;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.Foundation;

public sealed class ArenaCompositeRuntimeMapProviderV01
    : IArenaPersistentRuntimeMapProviderV01
{
    private readonly IArenaRuntimeMapProviderV01[] providers;
    public ArenaCompositeRuntimeMapProviderV01(
        System.Collections.Generic.IEnumerable<IArenaRuntimeMapProviderV01> providers)
    {
        // Null entries are dropped. A null sequence throws ArgumentNullException, and one that is
        // empty after filtering throws ArgumentException.
        this.providers = providers?.Where(value => value !=
            null).ToArray() ?? throw new ArgumentNullException(nameof(providers));
        if (this.providers.Length == 0)
            throw new ArgumentException(
                "At least one runtime map provider is required.",
                nameof(providers));
    }
    /// <summary>
    /// True only when exactly one provider claims the id: if two claim it this is false, and
    /// Require throws with 2 at the end of the message.
    /// </summary>
    public bool CanProvide(string mapId) =>
        providers.Count(value => value.CanProvide(mapId)) == 1;
    public ArenaRuntimeMapProductV01 Require(string mapId)
    {
        var selected = providers.Where(value => value.CanProvide(mapId)).ToArray();
        if (selected.Length != 1)
            throw new InvalidDataException(
                $"RUNTIME_MAP_PROVIDER_OWNERSHIP_COUNT_INVALID:{mapId}:{selected.Length}");
        return selected[0].Require(mapId);
    }

    public ArenaRuntimeMapProductV01 Require(
        string mapId,
        ArenaPersistentMapStateV01 persistent)
    {
        var selected = providers.Where(value => value.CanProvide(mapId)).ToArray();
        if (selected.Length != 1)
            throw new InvalidDataException(
                $"RUNTIME_MAP_PROVIDER_OWNERSHIP_COUNT_INVALID:{mapId}:{selected.Length}");
        // Owners that only implement the plain interface get the map without the persistent state.
        return selected[0] is IArenaPersistentRuntimeMapProviderV01 typed
            ? typed.Require(mapId, persistent)
            : selected[0].Require(mapId);
    }

    public ArenaRuntimeMapProductV01 RequireMatching(
        ArenaRuntimeMapProductV01 product)
    {
        // Ownership is decided by the product's own MapId.
        var selected = providers.Where(value => value.CanProvide(product.MapId))
            .ToArray();
        if (selected.Length != 1)
            throw new InvalidDataException(
                $"RUNTIME_MAP_PROVIDER_OWNERSHIP_COUNT_INVALID:{product.MapId}:{selected.Length}");
        return ArenaRuntimeMapPersistenceV01.RequireMatching(
            selected[0],
            product);
    }
}
