/*
 * Immutable record tying one attribute row to its label, value and plus-box screen coordinates.
 */
namespace TesArenaRemake.Foundation.GameStart;

using TesArenaRemake.Foundation.RpgSystems;

/// <summary>
/// Record equality compares all eleven values, coordinates included.
/// </summary>
public sealed record ArenaAttributeRowBindingV02(int RowIndex, ArenaAttributeIdV01 AttributeId, string StableId, string SourceLabel, int LabelX, int ValueX, int LogicalY, int PlusX, int PlusY, int PlusWidth, int PlusHeight) {}
