namespace TesArenaRemake.Foundation.GameStart;

/// <summary>A requested map: the package store root and the catalog that registers the map in it.</summary>
public sealed record ArenaDirectMapContentV01(string MapId, string StoreRoot, string CatalogPath);
