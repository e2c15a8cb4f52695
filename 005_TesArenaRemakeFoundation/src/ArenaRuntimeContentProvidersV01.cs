/*
 * Declares two contracts. One is a map provider, which answers whether it can supply a map id and
 * returns the product for that id. The other resolves a wilderness route against a source session.
 */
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
        ArenaWildernessRuntimeRouteV01 Resolve(IArenaSourceSession sourceSession, string wildernessMapId);
    }
}
