/*
 * Pairs an original filename of a given kind with its replacement path.
 */
namespace TesArenaRemake.Foundation
{
    public sealed record ArenaReplacementPathCandidate(string Kind, string OriginalFilename, string ReplacementPath);
}
