namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// What the random dungeon compositor builds: the map and location it is for, the generator
    /// seed of the location and how many levels to stack.
    /// </summary>
    public sealed record ArenaRandomDungeonCompositionRequestV01(
        string MapId,
        string LocationId,
        uint GeneratorSeed,
        int LevelCount);
}
