/*
 * Holds an immutable record tying location, map and province identifiers to a source slot.
 */
namespace TesArenaRemake.Foundation;

/// <summary>
/// Positional record, so two instances are equal when all six values match.
/// </summary>
public sealed record ArenaSettlementUnusedSlotV01(
    string LocationId,
    string MapId,
    string ProvinceId,
    int ProvinceIndex,
    int SourceSlot,
    string SourceDisposition);
