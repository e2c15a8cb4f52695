namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>A rectangle in the original game's 320x200 screen pixels.</summary>
public readonly record struct ArenaNativeRectV01(int X, int Y, int Width, int Height);
