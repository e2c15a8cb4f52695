namespace TesArenaRemake.Foundation.PlayableRuntime;

/// <summary>A rectangle of the in-game character sheet, in the original 320x200 screen pixels.</summary>
public readonly record struct ArenaInGameCharacterSheetNativeRectV01(int X, int Y, int Width, int Height);
