using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TesArenaRemake.Foundation;

/// <summary>
/// Which procedural dungeons (by province and source slot) are built with four levels instead of
/// their usual count. Empty holds none.
/// </summary>
public sealed record ArenaProceduralDungeonFourLevelOverrideStateV01(
    string SchemaId,
    IReadOnlyList<ArenaProceduralDungeonFourLevelOverrideKeyV01> Keys)
{
    public const string CurrentSchemaId = "ARENA_PROCEDURAL_DUNGEON_FOUR_LEVEL_OVERRIDE_STATE_V01";

    public static ArenaProceduralDungeonFourLevelOverrideStateV01 Empty { get; } =
        new(CurrentSchemaId, Array.Empty<ArenaProceduralDungeonFourLevelOverrideKeyV01>());

    public bool Contains(int provinceIndex, int sourceSlot) =>
        Keys.Any(key => key.ProvinceIndex == provinceIndex && key.SourceSlot == sourceSlot);

    /// <summary>
    /// The schema must match, keys must be present, non-negative and unique.
    /// </summary>
    public void Validate()
    {
        if (!string.Equals(SchemaId, CurrentSchemaId, StringComparison.Ordinal) || Keys is null || Keys.Any(key => key is null))
            throw new InvalidDataException("FOUR_LEVEL_OVERRIDE_STATE_INVALID");
        if (Keys.Any(key => key.ProvinceIndex < 0 || key.SourceSlot < 0) || Keys.Distinct().Count() != Keys.Count)
            throw new InvalidDataException("FOUR_LEVEL_OVERRIDE_KEY_INVALID");
    }
}
