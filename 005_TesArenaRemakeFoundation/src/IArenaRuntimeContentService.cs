/*
 * Fetches typed content for a request from a source session, and exposes and clears a cache.
 */
namespace TesArenaRemake.Foundation
{
    public interface IArenaRuntimeContentService
    {
        IArenaSourceSession SourceSession { get; }
        ArenaCacheSnapshot CacheSnapshot { get; }

        T Require<T>(ArenaContentRequest<T> request);

        void ClearCache();
    }
}
