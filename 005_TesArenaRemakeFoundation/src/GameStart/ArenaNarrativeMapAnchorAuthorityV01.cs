/*
 * Record naming an anchor and its integer X, Y position within a level.
 */
namespace TesArenaRemake.Foundation.GameStart
{
    public sealed record ArenaNarrativeMapAnchorAuthorityV01(string AnchorId, string LevelId, int X, int Y);
}
