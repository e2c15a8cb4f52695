using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// One value field of the character statistics screen: where its value goes in the original
/// 320x200 screen, how it is aligned there, and the only font it may be drawn with.
/// </summary>
public sealed record ArenaStatScreenFieldV01(
    ArenaStatScreenFieldIdV01 FieldId,
    ArenaNativeRectV01 ValueRectangle,
    ArenaStatScreenTextAlignmentV01 HorizontalAlignment,
    string SourceBitmapFont);
