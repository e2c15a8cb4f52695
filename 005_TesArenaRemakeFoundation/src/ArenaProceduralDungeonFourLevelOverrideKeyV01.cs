namespace TesArenaRemake.Foundation;

/// <summary>
/// Names one procedural dungeon whose level count is overridden to four: its province index and
/// its source slot in that province.
/// </summary>
public sealed record ArenaProceduralDungeonFourLevelOverrideKeyV01(int ProvinceIndex, int SourceSlot);
