namespace TesArenaRemake.Foundation.RpgSystems;

/// <summary>Where a first-person spell overlay is drawn on the 320x200 logical screen.</summary>
public readonly record struct ArenaSpellOverlayGeometryV01(int XOffset, int YOffset, int Width, int Height);
