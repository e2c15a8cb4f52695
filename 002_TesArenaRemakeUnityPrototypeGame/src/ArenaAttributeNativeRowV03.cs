using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// One attribute row of the character creation screen: the attribute, its registry key, its row
/// index, where its value is drawn, and its increase and decrease controls (the two halves of
/// the UPDOWN arrows).
/// </summary>
public sealed record ArenaAttributeNativeRowV03(
    ArenaAttributeIdV01 AttributeId,
    string StableId,
    int SourceRowIndex,
    ArenaNativeRectV01 ValueRectangle,
    ArenaNativeRectV01 PlusControlRectangle,
    ArenaNativeRectV01? MinusControlRectangle);
