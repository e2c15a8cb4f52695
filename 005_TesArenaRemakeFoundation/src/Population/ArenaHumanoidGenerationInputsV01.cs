/*
 * Immutable record grouping a class id, actor level, RNG prestate and level-authority string with
 * a profile id.
 */
namespace TesArenaRemake.Foundation.Population;

public sealed record ArenaHumanoidGenerationInputsV01(
    int OriginalClassId,
    int SourceActorLevel,
    uint RngPrestate,
    string LevelAuthority)
{
    /// <summary>
    /// Fixed default, replaceable only through an object initializer or `with` expression.
    /// </summary>
    public string GenerationProfileId { get; init; } = "ARENA_HUMANOID_COMBAT_GENERATION_PROFILE_V01";
}
