using TesArenaRemake.Foundation.GameStart;
namespace TesArenaRemake.Foundation
{
    public interface IArenaPersistentRuntimeMapProviderV01 : IArenaRuntimeMapProviderV01
    {
        /// <summary>
        /// Adds persistent map state to the inherited id-only Require.
        /// </summary>
        ArenaRuntimeMapProductV01 Require(string mapId, ArenaPersistentMapStateV01 persistent);
        /// <summary>Certifies an already approved product identity without recomputing generated terrain.</summary>
        ArenaRuntimeMapProductV01 RequireMatching(ArenaRuntimeMapProductV01 product);
    }
}
