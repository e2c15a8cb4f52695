namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// The composed random dungeon: the request it answers and the layers prepared for the map
    /// importer.
    /// </summary>
    public sealed record ArenaRandomDungeonCompositeResultV01(
        ArenaRandomDungeonCompositionRequestV01 Request,
        ArenaPreparedMapImportV01 PreparedImport);
}
