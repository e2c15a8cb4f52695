/*
 * Wraps a delegate supplied by the caller as a named wilderness route resolver. The constructor
 * checks the identity and the delegate. Resolve passes the source session and the wilderness map
 * id through unchanged and returns whatever route record the delegate builds.
 */
using System;

namespace TesArenaRemake.Foundation
{
    /// <summary>Immutable handoff for one wilderness runtime window activation.</summary>
    public sealed record ArenaWildernessRuntimeRouteV01(
        ArenaWildernessRuntimeWindowRequestV01 Request,
        ArenaRuntimeMapProductV01 SettlementProduct);

    /// <summary>Explicit composition adapter; it performs no runtime discovery.</summary>
    public sealed class DelegateArenaWildernessRuntimeRouteResolverV01
        : IArenaWildernessRuntimeRouteResolverV01
    {
        private readonly Func<IArenaSourceSession, string, ArenaWildernessRuntimeRouteV01> resolver;

        public DelegateArenaWildernessRuntimeRouteResolverV01(
            string identity,
            Func<IArenaSourceSession, string, ArenaWildernessRuntimeRouteV01> resolver)
        {
            if (string.IsNullOrWhiteSpace(identity))
            {
                throw new ArgumentException(
                    "Wilderness route resolver identity is required.",
                    nameof(identity));
            }

            Identity = identity;
            // A null delegate fails here at construction, so Resolve never has to check for it.
            this.resolver = resolver
                ?? throw new ArgumentNullException(nameof(resolver));
        }

        public string Identity { get; }

        public ArenaWildernessRuntimeRouteV01 Resolve(
            IArenaSourceSession sourceSession,
            string wildernessMapId)
        {
            // Arguments are not checked here; any validation or exception comes from the delegate
            // itself.
            return resolver(sourceSession, wildernessMapId);
        }
    }
}
