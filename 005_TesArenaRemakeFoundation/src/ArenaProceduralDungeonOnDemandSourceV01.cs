namespace TesArenaRemake.Foundation
{
    /// <summary>Exact procedural-dungeon bytes supplied by the ordinary product entry point.</summary>
    public sealed record ArenaProceduralDungeonOnDemandSourceV01(
        ArenaProceduralDungeonLocationBindingV01 Binding,
        ArenaWorldMapSourceCatalogV01 SourceCatalog,
        ArenaWorldMapSourceCatalogV01 ProductionCatalog,
        ArenaWorldMapSourceRecordV01 Descriptor,
        ArenaRandomDungeonCompositionRequestV01 CompositionRequest);
}
