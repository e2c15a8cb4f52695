/*
 * Holds the starting dungeon's shared string ids: schema and profile tags, the shift gate
 * transition and its destination rule, two item ids and a loot setting.
 */
namespace TesArenaRemake.Foundation.PlayableRuntime;

/// <summary>
/// As public consts these values are fixed into each caller when it is built, so callers in other
/// assemblies keep an old value until rebuilt.
/// </summary>
public static class ArenaPlayableRuntimeAuthority
{
    public const string Schema = "ARENA_STARTING_DUNGEON_PERSISTENCE_SCHEMA_V01";
    public const string Profile = "ARENA_STARTING_DUNGEON_TEST_CHARACTER_PROFILE_V01";
    public const string ShiftGateTransitionId =
        "ARENA-MAP-STARTING-DUNGEON-0001:L000:transition:dungeon-exit:46:48";
    public const string ShiftGateDestinationAlgorithmId =
        "ARENA-STARTING-DUNGEON-SHIFT-GATE-HOMELAND-DESTINATION-V01";
    public const string RubyKeyItemId = "ARENA-ITEM-KEY-RUBY-V01";
    public const string ReviewStaffItemId = "ARENA-ITEM-WEAPON-STAFF-V01";
    public const string NoRandomLoot = "DISABLED";
}
