/*
 * Two contracts. One reports whether it can provide a runtime map by id and returns that map. The
 * other resolves a wilderness map id into a runtime route using a source session.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace TesArenaRemake.Foundation
{
    public interface IArenaRuntimeMapProviderV01
    {
        bool CanProvide(string mapId);

        ArenaRuntimeMapProductV01 Require(string mapId);
    }

    public interface IArenaWildernessRuntimeRouteResolverV01
    {
        string Identity { get; }

        ArenaWildernessRuntimeRouteV01 Resolve(
            IArenaSourceSession sourceSession,
            string wildernessMapId);
    }
}
